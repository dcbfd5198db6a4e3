using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace RevitExporter
{
	/// <summary>
	/// Contains information about the "Active Installed" installed version and the Windows platform
	/// </summary>
	public class LorderoVersionInfo
	{
		/// <summary>
		/// Left null by the constructor; ToString throws if it is never assigned.
		/// </summary>
		public LorderoVersion version;
		public string displayName = "";
		public string path = "";

		public override string ToString()
		{
			return string.Format("\"{0}\" v({1}.{2}.{3}.{4}): {5}",
				displayName, version.major, version.minor, version.revision, version.build, path);
		}
	}

	public class LorderoVersion
	{
		/// <summary>
		/// The artist library version
		/// </summary>
		public uint major, minor, revision, build;

		/// <summary>
		/// Default constructor
		/// </summary>
		public LorderoVersion()
		{
			Reset();
		}

		/// <summary>
		/// constructor initializer using a version string as comes from the registry
		/// </summary>
		public LorderoVersion(string versionString)
		{
			Reset();
			try
			{
				string[] ver = versionString.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
				if (ver.Length > 0)
				{
					major = uint.Parse(ver[0]);
				}
				if (ver.Length > 1)
				{
					minor = uint.Parse(ver[1]);
				}
				if (ver.Length > 2)
				{
					// The third field of the string goes into revision and the fourth into build,
					// and Comparison orders them in that same sequence.
					revision = uint.Parse(ver[2]);
				}
				if (ver.Length > 3)
				{
					build = uint.Parse(ver[3]);
				}
			}
			catch (Exception)
			{
				Reset();
			}
		}

		/// <summary>
		/// Initializes the display version
		/// </summary>
		public void Reset()
		{
			major = 0;
			minor = 0;
			revision = 0;
			build = 0;
		}

		public bool IsEmpty()
		{
			return (major == 0 && minor == 0 && revision == 0 && build == 0);
		}

		public override string ToString()
		{
			return string.Format("LorderoVersion({0}.{1}.{2}.{3})", major, minor, revision, build);
		}

		public static bool operator <(LorderoVersion ver1, LorderoVersion ver2)
		{
			return Comparison(ver1, ver2) < 0;
		}

		public static bool operator >(LorderoVersion ver1, LorderoVersion ver2)
		{
			return Comparison(ver1, ver2) > 0;
		}

		public static bool operator ==(LorderoVersion ver1, LorderoVersion ver2)
		{
			// Both operands are dereferenced, so comparing against null throws instead of
			// returning false.
			return (Comparison(ver1, ver2) == 0);
		}

		public static bool operator !=(LorderoVersion ver1, LorderoVersion ver2)
		{
			return (Comparison(ver1, ver2) != 0);
		}

		public override bool Equals(System.Object obj)
		{
			// If parameter is null return false.
			if (obj is LorderoVersion)
			{
				return (this == (LorderoVersion)obj);
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Built from the same four fields that Comparison uses, so versions that are equal
			// under == also share a hash.
			return (((unchecked(17 * 23) + major.GetHashCode()) * 23 + minor.GetHashCode()) * 23 + revision.GetHashCode()) * 23 + build.GetHashCode();
		}

		public static bool operator <=(LorderoVersion ver1, LorderoVersion ver2)
		{
			return Comparison(ver1, ver2) <= 0;
		}

		public static bool operator >=(LorderoVersion ver1, LorderoVersion ver2)
		{
			return Comparison(ver1, ver2) >= 0;
		}

		/// <summary>
		/// Fields are compared in order of significance; the first field that differs decides the
		/// result.
		/// </summary>
		public static int Comparison(LorderoVersion ver1, LorderoVersion ver2)
		{
			if (ver1.major != ver2.major)
			{
				return (ver1.major > ver2.major) ? 1 : -1;
			}
			if (ver1.minor != ver2.minor)
			{
				return (ver1.minor > ver2.minor) ? 1 : -1;
			}
			if (ver1.revision != ver2.revision)
			{
				return (ver1.revision > ver2.revision) ? 1 : -1;
			}
			if (ver1.build != ver2.build)
			{
				return (ver1.build > ver2.build) ? 1 : -1;
			}
			return 0;
		}

		/// <summary>
		/// Gets the currently running artist library version
		/// </summary>
		public static LorderoVersion GetLorderoRunningVersion()
		{
			// The version string
			LorderoVersion runningVersion = new LorderoVersion();

			Process[] proc = Process.GetProcessesByName("Lordero");
			if (proc.Length == 0)
			{
				return runningVersion;
			}

			foreach (Process p in proc)
			{
				IntPtr[] rootWindows = RevitWindowUtility.GetRootWindowsOfProcess(p.Id);
				foreach (var w in rootWindows)
				{
					string name = RevitWindowUtility.GetWindowTitle(w).ToUpperInvariant();
					if (name.IndexOf("LORDERO") != -1 && name.IndexOf("VIEWER") == -1)
					{
						// The title text before the first "-" is kept and then reduced to digits
						// and dots.
						name = (name.IndexOf("-") != -1) ? name.Substring(0, name.IndexOf("-")) : name;
						name = Regex.Replace(name, @"[^0-9.]", "");
						LorderoVersion version = new LorderoVersion(name);
						// When several windows or processes match, the highest version wins.
						if (runningVersion < version)
						{
							runningVersion = version;
						}
					}
				}
			}
			return runningVersion;
		}

		/// <summary>
		/// Gets the newest LorderoPro
		///Fallback to newest any Trial version available 
		/// </summary>
		public static LorderoVersion GetNewestLorderoInstalled()
		{
			LorderoVersion newestVersion = new LorderoVersion();
			LorderoVersion newestTrialVersion = new LorderoVersion();

			// First we will try to detect if any Lordero install is available

			// Access Windows Installed programs in order to find a registered artist environment
			string rootRegistryKeyString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
			RegistryKey key = Registry.LocalMachine.OpenSubKey(rootRegistryKeyString);

			// Fail-safe
			if (key == null)
			{
				// An empty version means not found, and callers test for it with IsEmpty.
				return newestVersion;
			}

			// We found the main registry key
			foreach (var childVersionKey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
			{
				// Only access if we have a valid	
				string displayName = childVersionKey.GetValue("DisplayName") as string;
				if (displayName != null)
				{
					displayName = displayName.ToUpperInvariant();
					// We need to validate this is a Lordero installed program because an install key with Lordero name odes not guarantee this
					if (displayName.IndexOf("LORDERO") != -1 &&
						displayName.IndexOf("VIEWER") == -1)
					{
						LorderoVersion readVersion = new LorderoVersion(
							Regex.Replace(childVersionKey.GetValue("DisplayVersion") as string ?? "", @"[^0-9.]", ""));

						if (displayName.IndexOf("TRIAL") == -1)
						{
							if (newestVersion < readVersion)
							{
								newestVersion = readVersion;
							}
						}
						else
						{
							if (newestTrialVersion < readVersion)
							{
								newestTrialVersion = readVersion;
							}
						}
					}
				}
			}
			key.Close();

			if (!newestVersion.IsEmpty())
			{
				return newestVersion;
			}
			// Commercial installs take priority; the trial version is used only when no commercial
			// one was found.
			return newestTrialVersion;
		}

		/// <summary>
		/// Get the path to lordero install
		/// </summary>
		public static string GetLorderoPath(LorderoVersion version)
		{
			string rootRegistryKeyString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
			RegistryKey key = Registry.LocalMachine.OpenSubKey(rootRegistryKeyString);

			// Fail-safe
			if (key == null)
			{
				return "";
			}

			// Try find a commercial version first
			string exactLocation = "";
			string trialLocation = "";

			// We found the main registry key
			foreach (var childVersionKey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
			{
				// Only access if we have a valid	
				string displayName = childVersionKey.GetValue("DisplayName") as string;
				if (displayName != null)
				{
					displayName = displayName.ToUpperInvariant();
					// We need to validate this is a Lordero installed program because an install key with Lordero name odes not guarantee this
					if (displayName.IndexOf("LORDERO") != -1 &&
						displayName.IndexOf("VIEWER") == -1)
					{
						// Get the install location for this version
						LorderoVersion readVersion = new LorderoVersion(
							Regex.Replace(childVersionKey.GetValue("DisplayVersion") as string ?? "", @"[^0-9.]", ""));

						if (version == readVersion)
						{
							if (displayName.IndexOf("TRIAL") != -1)
							{
								trialLocation = childVersionKey.GetValue("InstallLocation") as string ?? "";
							}
							else
							{
								exactLocation = childVersionKey.GetValue("InstallLocation") as string ?? "";
								// A commercial match ends the search, while a trial match keeps
								// looking in case a commercial install shares the same version.
								break;
							}
						}
					}
				}
			}
			key.Close();

			if (exactLocation.Length == 0 &&
				trialLocation.Length != 0)
			{
				exactLocation = trialLocation;
			}
			if (exactLocation.Length != 0)
			{
				// Plain concatenation, so InstallLocation is expected to end with a path
				// separator.
				exactLocation += @"Lordero.exe";
			}
			return exactLocation;
		}

		public static List<LorderoVersionInfo> GetInstalledVersions()
		{
			List<LorderoVersionInfo> readedVersions = new List<LorderoVersionInfo>();

			string rootRegistryKeyString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
			// Unlike the other lookups, there is no null check on the key here.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(rootRegistryKeyString);

			// We found the main registry key
			foreach (var childVersionKey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
			{
				// Only access if we have a valid	
				string displayName = childVersionKey.GetValue("DisplayName") as string;
				if (displayName != null)
				{
					displayName = displayName.ToUpperInvariant();
					// We need to validate this is a Lordero installed program because an install key with Lordero name odes not guarantee this
					if (displayName.IndexOf("LORDERO") != -1 &&
						displayName.IndexOf("VIEWER") == -1)
					{
						string displayVersion = childVersionKey.GetValue("DisplayVersion") as string ?? "";
						displayVersion = Regex.Replace(displayVersion, @"[^0-9.]", "");
						LorderoVersionInfo ver = new LorderoVersionInfo();

						ver.version = new LorderoVersion(displayVersion);
						ver.displayName = childVersionKey.GetValue("DisplayName") as string;
						ver.path = childVersionKey.GetValue("InstallLocation") as string;
						readedVersions.Add(ver);
					}
				}
			}

			key.Close();

			return readedVersions;
		}

		/// <summary>
		/// Gets if a new version of this plugin is available
		/// </summary>
		public static bool IsNewerPluginAvailable(string pluginName, LorderoVersion currentPluginVersion)
		{
			bool newVersionAvailable = false;

			string keyName = @"SOFTWARE\ElraLor\LiveSyncSettings\PluginVersions";
			RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName);

			// We found the path to the versions file
			if (key != null)
			{
				string pluginUpperName = pluginName.ToUpperInvariant();

				foreach (string valueName in key.GetValueNames())
				{
					if (valueName.ToUpperInvariant() == pluginUpperName)
					{
						string pluginVersionString = key.GetValue(valueName) as string;
						if (pluginVersionString != null)
						{
							pluginVersionString = Regex.Replace(pluginVersionString, @"[^0-9.]", "");
							LorderoVersion readVersion = new LorderoVersion(pluginVersionString);
							// False if the plugin has no entry or the stored version is not newer.
							newVersionAvailable = (currentPluginVersion < readVersion);
							break;
						}
					}
				}

				key.Close();
			}
			return newVersionAvailable;
		}
	}
}
