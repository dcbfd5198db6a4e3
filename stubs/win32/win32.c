/*
 * A plain stand-in for the Windows functions that the add-in P/Invokes (user32, gdi32, kernel32,
 * advapi32, shlwapi), so that it runs under Mono on Linux. Built by the project's build with gcc
 * and mapped by RevitExporter.dll.config (dllmap). There are no windows here: window functions
 * find none and change nothing; HashData computes a real hash of its input; the security-descriptor
 * calls do nothing harmful.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef void *HANDLE;
typedef int (*WNDENUMPROC)(HANDLE hwnd, intptr_t lparam);

/* user32 */
HANDLE FindWindowExW(HANDLE parent, HANDLE childAfter, const uint16_t *cls, const uint16_t *title) { return 0; }
BOOL SetWindowTextW(HANDLE hwnd, const uint16_t *text) { return 0; }
BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam) { return 1; }
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }
int GetWindowTextLengthW(HANDLE hwnd) { return 0; }
int GetWindowTextW(HANDLE hwnd, uint16_t *text, int max) { if (text && max > 0) text[0] = 0; return 0; }
BOOL EnableWindow(HANDLE hwnd, BOOL enable) { return 0; }
BOOL PostMessage(HANDLE hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam) { return 0; }

/* gdi32, kernel32 */
BOOL DeleteObject(HANDLE obj) { return obj != 0; }
BOOL CloseHandle(HANDLE h) { return h != 0; }
HANDLE LocalFree(HANDLE mem) { free(mem); return 0; }

/* advapi32: a descriptor is a block that LocalFree releases; the SACL is not applied. */
BOOL ConvertStringSecurityDescriptorToSecurityDescriptorW(const uint16_t *sddl, uint32_t revision, void **sd, uint32_t *size)
{
	*sd = calloc(1, 20);
	if (size) *size = 20;
	return *sd != 0;
}
BOOL GetSecurityDescriptorSacl(void *sd, intptr_t *present, void **sacl, intptr_t *defaulted)
{
	*present = 0; *sacl = 0; *defaulted = 0;
	return sd != 0;
}
uint32_t SetSecurityInfo(HANDLE h, int type, uint32_t info, void *owner, void *group, void *dacl, void *sacl) { return 0; }

/* shlwapi: FNV-1a over the input, spread over the requested bytes. Returns S_OK. */
int64_t HashData(const uint8_t *data, uint32_t size, uint8_t *hash, uint32_t hashSize)
{
	uint64_t h = 14695981039346656037ULL;
	for (uint32_t i = 0; i < size; i++)
		h = (h ^ data[i]) * 1099511628211ULL;
	for (uint32_t i = 0; i < hashSize; i++)
		hash[i] = (uint8_t)(h >> (8 * (i % 8)));
	return 0;
}
