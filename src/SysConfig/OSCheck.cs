/*
 * Classifies the current Windows version: the listed releases up to Windows 7 and Server 2008 are
 * rejected, while Server 2008 R2, the later listed releases and any enumeration value not named in
 * the switch are accepted.
 */
namespace PelvoDex.SysConfig
{
	class OSCheck
	{
		/// <summary>
		/// return true - supported
		/// return false - not supported
		/// </summary>
		public bool IsOsSupported()
		{
			EnvInfo.OperatingSystemVersion osInfo = new EnvInfo.OperatingSystemVersion();

			switch (osInfo.OSVersion)
			{
				case EnvInfo.OSVersion.Win95:
				case EnvInfo.OSVersion.Win98:
				case EnvInfo.OSVersion.WinME:
				case EnvInfo.OSVersion.WinNT351:
				case EnvInfo.OSVersion.WinNT4:
				case EnvInfo.OSVersion.Win2000:
				case EnvInfo.OSVersion.WinXP:
				case EnvInfo.OSVersion.Win2003:
				case EnvInfo.OSVersion.WinXPx64:
				case EnvInfo.OSVersion.WinCE:
					return false;

				case EnvInfo.OSVersion.Vista:
					return false;

				case EnvInfo.OSVersion.Win7:
					return false;

				case EnvInfo.OSVersion.Win2008:
					return false;

				case EnvInfo.OSVersion.Win2008R2:
					return true;

				case EnvInfo.OSVersion.Win8:
				case EnvInfo.OSVersion.Win8_1:
				case EnvInfo.OSVersion.Win10:
				case EnvInfo.OSVersion.Win2012:
				case EnvInfo.OSVersion.Win2012R2:
				case EnvInfo.OSVersion.Win2016:
				case EnvInfo.OSVersion.Win2019:
					return true;

				// Enumeration values not named above reach this branch and count as supported.
				default:
					return true;
			}
		}
	}
}
