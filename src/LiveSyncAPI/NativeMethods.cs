/*
 * Declares the Win32 calls for turning an SDDL string into a security descriptor, taking its SACL,
 * putting that on a kernel object's handle and freeing the descriptor.
 */
using System;
using System.Runtime.InteropServices;

namespace removeDoubleRenderers
{
	/// <summary>
	/// advapi32/kernel32 imports that InterProcessSecurity uses to label the shared memory.
	/// </summary>
	internal static class NativeMethods
	{
		public const uint SDDL_REVISION_1 = 1;

		public enum SE_OBJECT_TYPE
		{
			SE_UNKNOWN_OBJECT_TYPE = 0,
			SE_KERNEL_OBJECT = 6
		}

		[Flags]
		public enum SECURITY_INFORMATION : uint
		{
			LABEL_SECURITY_INFORMATION = 0x00000010
		}

		/// <summary>
		/// The descriptor comes back in memory that must be released with LocalFree;
		/// SDDL_REVISION_1 is the revision to pass.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string StringSecurityDescriptor, uint StringSDRevision, ref IntPtr SecurityDescriptor, ref uint SecurityDescriptorSize);

		/// <summary>
		/// The returned SACL pointer points into the descriptor, so it is usable only until
		/// LocalFree releases it.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetSecurityDescriptorSacl(IntPtr pSecurityDescriptor, out IntPtr lpbSaclPresent, out IntPtr pSacl, out IntPtr lpbSaclDefaulted);

		/// <summary>
		/// Returns a Win32 error code itself, zero meaning success.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int SetSecurityInfo(SafeHandle handle, SE_OBJECT_TYPE objectType, SECURITY_INFORMATION securityInfo, IntPtr psidOwner, IntPtr psidGroup, IntPtr pDacl, IntPtr pSacl);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LocalFree(IntPtr hMem);
	}
}
