/*
 * Checks the local IIS installation before setup and reports problems as one text block. Check
 * reads the IIS version and, for IIS 7 or newer, the feature flags under InetStp\Components in the
 * registry. It then queries the IISADMIN and W3SVC services and the ASP.NET v4.0 entries of the
 * metabase's web service extension restriction list. Each missing piece adds one line to a list;
 * null means no issues, and only an IIS version below 6 throws. Findings that are not issues are
 * only printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.ServiceProcess;
using Microsoft.Web.Administration;
using System.DirectoryServices;

namespace PelvoDex.SysConfig
{
	class IISCheck
	{
	#region "Constructor" "Destructor"

		public IISCheck()
		{
		}

	#endregion "Constructor" "Destructor"

	#region "Methods" "Utilities"

		private const int MAX_COMPUTERNAME_LENGTH = 15;

		[DllImport("kernel32", EntryPoint = "GetComputerNameA")]
		private static extern int GetComputerName(IntPtr lpBuffer, ref int nSize);

		/// <summary>
		/// Chooses which registry value names identify ASP.NET and .NET Extensibility: true selects
		/// ASPNET45 and NetFxExtensibility45. Unlike OSCheck, Server 2008 R2 gives false here, and
		/// unlisted versions give true.
		/// </summary>
		private bool OsHasNetFw45BuiltIn()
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
				case EnvInfo.OSVersion.Win7:
				case EnvInfo.OSVersion.Win2008:
				case EnvInfo.OSVersion.Win2008R2:
					return false;

				case EnvInfo.OSVersion.Win8:
				case EnvInfo.OSVersion.Win8_1:
				case EnvInfo.OSVersion.Win10:
				case EnvInfo.OSVersion.Win2012:
				case EnvInfo.OSVersion.Win2012R2:
				case EnvInfo.OSVersion.Win2016:
				case EnvInfo.OSVersion.Win2019:
					return true;

				default:
					return true;
			}
		}

	#endregion "Methods" "Utilities"
		/// <summary>
		/// Each probe sets local flags inside its own try block, so one failing probe does not stop
		/// the others; the flags are then turned into messages. With two issues the result is "The
		/// following issues with IIS found:\r\n- The World Wide Web Publishing service is not
		/// running.\r\n- The IIS ASP feature is not installed.".
		/// </summary>
		public string Check()
		{
			List<string> list = new List<string>();

			bool bIISAdminExists = false;
			bool bIISAdminRunning = false;
			bool bW3SVCExists = false;
			bool bW3SVCRunning = false;

			int? IIS_MajorVersion = null;
			int? IIS_MinorVersion = null;

			bool iisVersionTooOld = false;

			bool metabaseExists = false;
			bool aspExists = false;
			bool aspNetExists = false;
			bool isapiFilterExists = false;
			bool isapiExtensionExists = false;
			bool netFxExtensibilityExists = false;
			bool staticContentExists = false;

			try
			{
				// When no version comes back, the feature and extension checks are skipped and
				// only the service checks run.
				IIS_MajorVersion = AppPoolHelper.GetIISVersion();
				Console.WriteLine(string.Format("IIS version: {0}.{1}", IIS_MajorVersion, IIS_MinorVersion));

				// Not supported when IIS version is earlier than 6.0
				iisVersionTooOld = IIS_MajorVersion.HasValue && IIS_MajorVersion.Value < 6;

				// If IIS 7 or 7.5 or 8 or 8.5 or 10

				if (IIS_MajorVersion.HasValue && IIS_MajorVersion.Value >= 7)
				{
					// Read once so the ASP.NET and .NET Extensibility lookups below use matching
					// name sets.
					bool osHasNetFw45BuiltIn = OsHasNetFw45BuiltIn();

					// IIS 7 Metabase Compatibility
					//
					object metabaseValue = AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "Metabase");
					// A feature counts as installed only when its value exists and equals 1; an
					// absent value leaves the flag false.
					if (metabaseValue != null && (Int32)metabaseValue == 1)
					{
						metabaseExists = true;
					}

					// IIS ASP
					//
					object aspValue = AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "ASP");
					if (aspValue != null && (Int32)aspValue == 1)
					{
						aspExists = true;
					}

					// IIS ASP.NET
					//
					object aspNetValue = osHasNetFw45BuiltIn ? AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "ASPNET45") : AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "ASPNET");
					if (aspNetValue != null && (Int32)aspNetValue == 1)
					{
						aspNetExists = true;
					}

					// IIS ISAPI Filters
					//
					object isapiFilterValue = AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "ISAPIFilter");
					if (isapiFilterValue != null && (Int32)isapiFilterValue == 1)
					{
						isapiFilterExists = true;
					}

					// IIS ISAPI Extensions
					//
					object isapiExtensionValue = AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "ISAPIExtensions");
					if (isapiExtensionValue != null && (Int32)isapiExtensionValue == 1)
					{
						isapiExtensionExists = true;
					}

					// IIS .NET Extensibility
					//
					object netFxExtensibilityValue = osHasNetFw45BuiltIn ? AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "NetFxExtensibility45") : AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "NetFxExtensibility");
					if (netFxExtensibilityValue != null && (Int32)netFxExtensibilityValue == 1)
					{
						netFxExtensibilityExists = true;
					}

					// IIS Static Content
					//
					object staticContentValue = AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "StaticContent");
					if (staticContentValue != null && (Int32)staticContentValue == 1)
					{
						staticContentExists = true;
					}

					// AppInit - Web Server Application Initialization
					//
					if (IIS_MajorVersion.Value >= 8)
					{
						object appInitValue = AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, @"Software\Microsoft\InetStp\Components", "AppWarmUp");
						if(appInitValue!=null)
						{
							bool appInitExists = (Int32)appInitValue == 1;
						}
					}
				}

			}
			catch (Exception ex)
			{
				Console.WriteLine(string.Format("Error checking IIS Version: {0}", ex.Message));
			}

			// This is the only case that throws, and it sits after the try so the exception
			// reaches the caller instead of being printed.
			if (iisVersionTooOld)
			{
				throw new Exception("Internet Information Services (IIS Admin) service version 6 or newer is not installed.");
			}

			try
			{
				// Constructing ServiceController does not touch the service; reading Status throws
				// when the service is not installed, so the Exists flag is set only after that
				// read succeeds.
				using (ServiceController iisAdminController = new ServiceController("IISADMIN"))
				{
					ServiceControllerStatus iisAdminStatus = iisAdminController.Status;
					bIISAdminExists = true; 
					bIISAdminRunning = (iisAdminStatus == ServiceControllerStatus.Running);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error checking IISAdmin: {0}", ex.Message);
			}

			try
			{
				using (ServiceController w3svcController = new ServiceController("W3SVC"))
				{
					ServiceControllerStatus w3svcStatus = w3svcController.Status;
					bW3SVCExists = true;
					bW3SVCRunning = (w3svcStatus == ServiceControllerStatus.Running);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error checking W3SVC: {0}", ex.Message);
			}

			// A missing service and a stopped service produce different messages; a running one
			// adds none.
			if (bW3SVCExists)
			{
				if (!bW3SVCRunning)
				{
					list.Add("The World Wide Web Publishing service is not running.");
				}
			}
			else
			{
				list.Add("The World Wide Web Publishing service is not installed.");
			}

			if (bIISAdminExists)
			{
				if (!bIISAdminRunning)
				{
					list.Add("The Internet Information Services (IIS Admin) service is not running.");
				}
			}
			else
			{
				list.Add("The Internet Information Services (IIS Admin) service is not installed.");
			}

			// Feature messages are added only for IIS 7 or newer, the same range in which the
			// flags were read.
			if (IIS_MajorVersion.HasValue && IIS_MajorVersion.Value > 6)
			{
				if(!metabaseExists)
				{
					list.Add("The IIS Metabase Compatibility feature is not installed.");
				}

				if(!aspExists)
				{
					list.Add("The IIS ASP feature is not installed.");
				}

				if(!aspNetExists)
				{
					list.Add("The IIS ASP.NET feature is not installed.");
				}

				if(!isapiFilterExists)
				{
					list.Add("The IIS ISAPI Filters feature is not installed.");
				}

				if(!isapiExtensionExists)
				{
					list.Add("The IIS ISAPI Extensions feature is not installed.");
				}

				if(!netFxExtensibilityExists)
				{
					list.Add("The IIS .NET Extensibility feature is not installed.");
				}

				if(!staticContentExists)
				{
					list.Add("The IIS Static Content feature is not installed.");
				}
			}

			if(IIS_MajorVersion.HasValue)
			{
				// checkin IIS Extensions
				List<string> aspNet4_0_allowed_list = new List<string>();
				List<string> aspNet4_0_not_allowed_list = new List<string>();
				// If the metabase entry cannot be read, both lists stay empty, so no issue is
				// added but the no-extensions note below is still printed.
				try
				{
					// Create an underlying DirectoryEntry object.
					using (DirectoryEntry myEntry = new DirectoryEntry("IIS://localhost/W3SVC"))
					{
						// Each entry is a comma-separated string whose first field is the status
						// and whose second is the extension's path. For an entry "0,<path>,..."
						// that contains ASP.NET v4.0, <path> goes to the not-allowed list; status
						// "1" puts it in the allowed list, and any other status or shorter entry
						// is ignored.
						foreach (string restrict in myEntry.Properties["WebSvcExtRestrictionList"])
						{
							if (restrict.IndexOf("ASP.NET v4.0") >= 0)
							{
								// found asp.net v4.0
								string[] splitted = restrict.Split(',');
								if (splitted.Length >= 2)
								{
									string status = splitted[0];
									string aspNet_restrict = splitted[1];
									if (status == "0")
									{
										// not allowed
										aspNet4_0_not_allowed_list.Add(aspNet_restrict);
									}
									else if (status == "1")
									{
										// allowed
										aspNet4_0_allowed_list.Add(aspNet_restrict);
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Error checking WebSvcExtRestrictionList: {0}", ex.Message);
				}

				// Only disallowed entries with no allowed one count as an issue; a mix of both is
				// printed as a warning but adds nothing to the returned message.
				if (aspNet4_0_not_allowed_list.Count > 0 && aspNet4_0_allowed_list.Count == 0)
				{
					list.Add("IIS Extensions are not configured properly.");
				}
				else if (aspNet4_0_not_allowed_list.Count > 0 && aspNet4_0_allowed_list.Count > 0)
				{
					Console.WriteLine("IIS Extensions may not be configured properly.");
				}

				// output some info
				if (aspNet4_0_not_allowed_list.Count > 0)
				{
					Console.WriteLine("The following IIS Extensions are not allowed, and may need to be allowed:");
					foreach (string str in aspNet4_0_not_allowed_list)
					{
						Console.WriteLine("- " + str);
					}
					if (aspNet4_0_allowed_list.Count > 0)
					{
						Console.WriteLine("The following IIS Extensions are allowed:");
						foreach (string str in aspNet4_0_allowed_list)
						{
							Console.WriteLine("- " + str);
						}
					}
				}
				if (aspNet4_0_allowed_list.Count == 0)
				{
					Console.WriteLine("There are no IIS Extensions allowing to use ASP NET 4.0.");
				}
			}

			#region "Retrieve information"

			// Issues are joined with CRLF and a leading "- ", giving one bullet line per issue
			// under a header line.
			if (list.Any())
			{
				return string.Format("The following issues with IIS found:\r\n{0}", "- " + string.Join("\r\n- ", list));
			}
			else
			{
				return null;
			}

			#endregion "Retrieve information"
		}
	}
}
