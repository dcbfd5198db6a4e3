/*
 * Wraps user32 calls for working with windows. SetRevitMainWindowHwnd stores the Revit main window
 * handle, which SetStatusText and EnableViewWindow then use; EnableViewWindow does nothing while
 * that handle is still zero. GetRootWindowsOfProcess collects a process's top-level windows.
 * GetWindowTitle and NativePostMessage work on any handle they are given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ElraLor.LiveSync.Revit;

namespace RevitExporter
{
	/// <summary>
	/// Window helpers around the Revit main window and the Lordero windows (user32).
	/// </summary>
	public static class RevitWindowUtility
	{
		private static IntPtr revitMainWindowHwnd = IntPtr.Zero;

		delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[DllImport("user32.dll")]
		static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

		[DllImport("user32.dll")]
		static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int GetWindowTextLength(IntPtr hWnd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("user32.dll")]
		static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

		[DllImport("user32.dll", SetLastError = true)]
		static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

		public static void SetRevitMainWindowHwnd(IntPtr hwnd)
		{
			revitMainWindowHwnd = hwnd;
		}

		public static void SetStatusText(string text)
		{
			new ElraLor.LiveSync.Revit.RevitWindowUtility(new RevitMainWindow { MainWindowHandle = revitMainWindowHwnd }).SetStatusText(text);
		}

		/// <summary>
		/// Blocks or frees user input in the Revit main window while the view is exported.
		/// </summary>
		public static void EnableViewWindow(bool enable)
		{
			if (revitMainWindowHwnd != IntPtr.Zero)
				EnableWindow(revitMainWindowHwnd, enable);
		}

		public static IntPtr[] GetRootWindowsOfProcess(int pid)
		{
			List<IntPtr> windows = new List<IntPtr>();
			// EnumWindows visits top-level windows only; the callback returns true every time, so
			// the enumeration runs over all of them.
			EnumWindows((hWnd, lParam) =>
			{
				GetWindowThreadProcessId(hWnd, out uint windowPid);
				// windowPid is a uint and pid is an int, so both are compared as long values; a
				// negative pid never matches.
				if (windowPid == pid)
					windows.Add(hWnd);
				return true;
			}, IntPtr.Zero);
			return windows.ToArray();
		}

		public static string GetWindowTitle(IntPtr hWnd)
		{
			// The capacity leaves room for the terminating null that GetWindowText writes: a
			// 5-character title gets capacity 6, which is also passed as nMaxCount.
			StringBuilder title = new StringBuilder(GetWindowTextLength(hWnd) + 1);
			GetWindowText(hWnd, title, title.Capacity);
			return title.ToString();
		}

		public static bool NativePostMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam)
		{
			return PostMessage(hWnd, msg, (IntPtr)wParam, (IntPtr)lParam);
		}
	}
}
