/*
 * Decides whether .NET Framework 4.6.1 or newer is installed by reading the v4 Full setup key in
 * the local machine registry. When it is missing, CheckNetFw builds an install prompt whose
 * download page depends on the Windows version and release ID; when it is present, CheckNetFw
 * returns null.
 */
using Microsoft.Win32;

namespace PelvoDex.SysConfig
{
	class NetFwCheck
	{
		public string CheckNetFw()
		{
			// Any non-empty version string, from "v4.6.1" to "v4.8 or newer", counts as present.
			if (string.IsNullOrEmpty(GetNetFw4_6_1_or_newer_ver()))
			{
				EnvInfo.OSVersionInfo osInfo = new EnvInfo.OperatingSystemVersion();

				if (osInfo.OSVersion == EnvInfo.OSVersion.Win8)
				{
					// Windows 8
					//
					return string.Format("Please install Microsoft .NET Framework v4.6.1 or newer: {0}", "https://dotnet.microsoft.com/download/dotnet-framework/net461");
				}
				else if (osInfo.OSVersion == EnvInfo.OSVersion.Win2016)
				{
					// Only release 1709 gets its own page; any other release, or a missing ID,
					// falls through to the general prompt at the end.
					int? releaseId = EnvInfo.EnvInfoUtil.DetectWindowsReleaseId();
					if (releaseId.HasValue && releaseId.Value == 1709)
					{
						// Windows Server, version 1709
						//
						return string.Format("Please install Microsoft .NET Framework v4.6.1 or newer: {0}", "https://dotnet.microsoft.com/download/dotnet-framework/net472");
					}
				}
				else if (osInfo.OSVersion == EnvInfo.OSVersion.Win10)
				{
					int? releaseId = EnvInfo.EnvInfoUtil.DetectWindowsReleaseId();
					// Only releases 1507 and 1511 get a separate page; other Windows 10 releases
					// use the general prompt.
					if (releaseId.HasValue && (releaseId.Value == 1507 || releaseId.Value == 1511))
					{
						// version 1507 (build 10240) and 1511 (build 10586)
						//
						return string.Format("Please install Microsoft .NET Framework v4.6.1 or newer: {0}", "https://dotnet.microsoft.com/download/dotnet-framework/net462");
					}
				}

				return string.Format("Please install Microsoft .NET Framework v4.6.1 or newer: {0}", "https://dotnet.microsoft.com/download/dotnet-framework/net48");
			}

			return null;
		}

		/// <summary>
		/// Returns null if the .NET Framework v4.6.1 or newer is not installed.
		/// Otherwise return the family version of Microsoft .NET Framework  as a string.
		///
		/// .NET Framework: supported versions
		/// https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/versions-and-dependencies
		/// </summary>
		private string GetNetFw4_6_1_or_newer_ver()
		{
			// Install must hold the value 1. A missing key or value yields null and reports no
			// framework, while a value that is not a DWORD makes the cast throw, and nothing here
			// catches that.
			object installFlagValue = GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Install");
			if (installFlagValue != null && (int)installFlagValue == 1)
			{
				object installedVerValue = GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
				if (installedVerValue != null)
				{
					int releaseNumber = (int)installedVerValue;

					// Release numbers below 394254 fall through to null. The upper bounds pick the
					// family: 461808 is above 461310 but not above 461814, giving "v4.7.2".
					if (releaseNumber >= 394254)
					{
						if (releaseNumber <= 394271)
						{
							// https://support.microsoft.com/en-us/topic/microsoft-net-framework-4-6-1-update-for-windows-10-for-x64-based-systems-kb3102467-34dd596e-ec90-da20-b044-b6ca1f9c46c4
							// The .NET Framework version 4.6.1 is preinstalled on all computers running Windows 10 non-Mobile builds (Not Windows 10 Mobile). 
							// So it should be ok to return v4.6.1 here.
							return "v4.6.1";
						}
						else if (releaseNumber <= 394806)
						{
							return "v4.6.2";
						}
						else if (releaseNumber <= 460805)
						{
							return "v4.7";
						}
						else if (releaseNumber <= 461310)
						{
							return "v4.7.1";
						}
						else if (releaseNumber <= 461814)
						{
							return "v4.7.2";
						}
						else if (releaseNumber <= 528049)
						{
							return "v4.8";
						}
						else
						{
							return "v4.8 or newer";
						}
					}
				}
			}

			return null;
		}

		/// <param name="hive"></param>
		/// <param name="key">i.e., "key.." part in @"HLM\&lt;key..&gt;\value.."</param>
		/// <param name="valueName">i.e., "value.." part in @"HLM\key..\&lt;value..&gt;"</param>
		/// <returns>null if the registry key or value doesn't exist. Normally result could be boxed as string, int, binary[] object.</returns>
		private object GetRegistryValue(RegistryHive hive, string key, string valueName)
		{
			// Opens the local machine's hive in its 64-bit view; the using blocks dispose both
			// keys.
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
			{
				if (baseKey != null)
				{
					using (RegistryKey subKey = baseKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree))
					{
						if (subKey != null)
						{
							// The raw boxed value is returned, so callers must know its registry
							// type before casting.
							object value = subKey.GetValue(valueName, null);
							if (value != null)
							{
								return value;
							}
						}
					}
				}
			}

			return null;
		}
	}
}
