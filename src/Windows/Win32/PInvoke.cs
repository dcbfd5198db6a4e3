namespace Windows.Win32
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal static class PInvoke
    {
        [global::System.Runtime.InteropServices.DllImportAttribute("GDI32.dll", EntryPoint = "DeleteObject", ExactSpelling = true)]
        [global::System.Runtime.Versioning.SupportedOSPlatformAttribute("windows5.0")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Foundation.BOOL DeleteObject(global::Windows.Win32.Graphics.Gdi.HGDIOBJ ho);

        [global::System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "CloseHandle", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.Versioning.SupportedOSPlatformAttribute("windows5.0")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Foundation.BOOL CloseHandle(global::Windows.Win32.Foundation.HANDLE hObject);

        [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "FindWindowExW", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.Versioning.SupportedOSPlatformAttribute("windows5.0")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Foundation.HWND FindWindowEx([global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Foundation.HWND hWndParent, [global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Foundation.HWND hWndChildAfter, [global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Foundation.PCWSTR lpszClass, [global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Foundation.PCWSTR lpszWindow);

        [global::System.Runtime.InteropServices.DllImportAttribute("USER32.dll", EntryPoint = "SetWindowTextW", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.Versioning.SupportedOSPlatformAttribute("windows5.0")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Foundation.BOOL SetWindowText(global::Windows.Win32.Foundation.HWND hWnd, [global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Foundation.PCWSTR lpString);


        [global::System.Runtime.CompilerServices.OverloadResolutionPriorityAttribute(1)]
        [global::System.Runtime.Versioning.SupportedOSPlatformAttribute("windows5.0")]
        internal static unsafe global::Windows.Win32.Foundation.HWND FindWindowEx([global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Foundation.HWND hWndParent, [global::System.Runtime.InteropServices.OptionalAttribute] global::Windows.Win32.Foundation.HWND hWndChildAfter, [global::System.Runtime.InteropServices.OptionalAttribute] string? lpszClass, [global::System.Runtime.InteropServices.OptionalAttribute] string? lpszWindow)
        {
            fixed (char* lpszWindowLocal = lpszWindow)
            fixed (char* lpszClassLocal = lpszClass)
            return FindWindowEx(hWndParent, hWndChildAfter, new global::Windows.Win32.Foundation.PCWSTR(lpszClassLocal), new global::Windows.Win32.Foundation.PCWSTR(lpszWindowLocal));
        }

        [global::System.Runtime.CompilerServices.OverloadResolutionPriorityAttribute(1)]
        [global::System.Runtime.Versioning.SupportedOSPlatformAttribute("windows5.0")]
        internal static unsafe global::Windows.Win32.Foundation.BOOL SetWindowText(global::Windows.Win32.Foundation.HWND hWnd, [global::System.Runtime.InteropServices.OptionalAttribute] string? lpString)
        {
            fixed (char* lpStringLocal = lpString)
            return SetWindowText(hWnd, new global::Windows.Win32.Foundation.PCWSTR(lpStringLocal));
        }
    }
}
