/*
 * Makes sure a fixed set of folders exists under the Windows system profile: Desktop, Documents,
 * two Temporary Internet Files folders and a Recent folder under AppData\Roaming. CreateDesktopDir
 * picks a routine by process bitness. Each routine builds paths from the windir variable and
 * creates missing levels one by one, covering both the native and the 32-bit system folder where
 * the OS has both. Both routines print any exception and return its message, or null on success.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace PelvoDex.SysConfig
{
	class ExcelHelper
	{
		/// <summary>
		/// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one.
		/// </summary>
		public string CreateDesktopDir()
		{
			if (IntPtr.Size == 4)
			{
				return CheckDirs_from32BitProcess();
			}
			else
			{
				return CheckDirs_from64BitProcess();
			}
		}

		/// <summary>
		/// Creates the folder, with any missing parents, only when it is absent and prints a line
		/// for it; an existing folder produces no output.
		/// </summary>
		private void CreateDirIfNeeded(string dirToCreate)
		{
			if (!Directory.Exists(dirToCreate))
			{
				Console.Write(string.Format("Creating directory {0} ... ", dirToCreate));
				Directory.CreateDirectory(dirToCreate);
				Console.WriteLine("done.");
			}
		}

		/// <summary>
		/// Creates each level of an absolute path in turn so every missing level is reported. For
		/// "C:\Windows\System32\config\" the root is "C:\", leaving "Windows\System32\config\",
		/// which splits into three names; the loop then checks "C:\Windows\",
		/// "C:\Windows\System32\" and "C:\Windows\System32\config\". The split drops empty parts
		/// left by doubled separators.
		/// </summary>
		private void CreateDirTreeIfNeeded(string absDirPath)
		{
			// first replace "/" to "\", to deal with a weird case of mixed '\' and '/'
			absDirPath = absDirPath.Replace("/", "\\");

			string rootPath = Path.GetPathRoot(absDirPath).Replace("/", "\\");
			// Some roots, such as a UNC share, come back without a trailing separator; one is
			// added so the prefix test and the concatenation below line up.
			if (!rootPath.EndsWith("\\"))
			{
				rootPath += "\\";
			}

			if (absDirPath.StartsWith(rootPath))
			{
				absDirPath = absDirPath.Substring(rootPath.Length);
			}

			string[] subPaths = absDirPath.Split(new char[]{'\\'}, StringSplitOptions.RemoveEmptyEntries);
			string subDir = rootPath;
			for (int i = 0; i < subPaths.Length; ++i)
			{
				subDir = subDir + subPaths[i] + "\\";
				CreateDirIfNeeded(subDir);
			}
		}

		/// <summary>
		/// For 32-bit system and 32-bit process
		/// </summary>
		private string CheckDirs_from32BitProcess()
		{
			try
			{
				// A missing windir variable makes Replace throw, and the outer catch turns that
				// into the returned message.
				string winDir = Environment.GetEnvironmentVariable("windir");
				winDir = winDir.Replace("/", "\\");
				if (!winDir.EndsWith("\\"))
				{
					winDir += "\\";
				}

				// In a 32-bit process on 64-bit Windows, file system redirection sends System32
				// paths to SysWOW64, so this block reaches the 32-bit profile there and the only
				// profile on 32-bit Windows.
				string dirToCheck = winDir + "System32\\config\\systemprofile\\Desktop\\";
				CreateDirIfNeeded(dirToCreate: dirToCheck);

				dirToCheck= winDir + "System32\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\";
				CreateDirTreeIfNeeded(absDirPath: dirToCheck);

				dirToCheck = winDir + "System32\\config\\systemprofile\\AppData\\Roaming\\Microsoft\\Office\\Recent\\";
				CreateDirTreeIfNeeded(absDirPath: dirToCheck);

				dirToCheck = winDir + "System32\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\Content.MSO\\";
				CreateDirTreeIfNeeded(absDirPath: dirToCheck);

				dirToCheck = winDir + "System32\\config\\systemprofile\\Documents\\";
				CreateDirTreeIfNeeded(absDirPath: dirToCheck);

				// check Sysnative in case of a 32-bit process on a 64-bit operating system
				if (Directory.Exists(winDir + "Sysnative\\"))
				{
					// Sysnative reaches the native System32 without redirection, so these paths
					// land in the 64-bit system profile.
					dirToCheck = winDir + "Sysnative\\config\\systemprofile\\Desktop\\";
					CreateDirIfNeeded(dirToCreate: dirToCheck);

					dirToCheck = winDir + "Sysnative\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\";
					CreateDirTreeIfNeeded(absDirPath: dirToCheck);

					dirToCheck = winDir + "Sysnative\\config\\systemprofile\\AppData\\Roaming\\Microsoft\\Office\\Recent\\";
					CreateDirTreeIfNeeded(absDirPath: dirToCheck);

					dirToCheck = winDir + "Sysnative\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\Content.MSO\\";
					CreateDirTreeIfNeeded(absDirPath: dirToCheck);

					dirToCheck = winDir + "Sysnative\\config\\systemprofile\\Documents\\";
					CreateDirTreeIfNeeded(absDirPath: dirToCheck);
				}
				else
				{
					// if Sysnative doesn't exist, try to disable WoW64 redirection so that
					// System32 points to the native directory, then re-enable it.
					try 
					{
						// Redirection is turned off for the calling thread only; oldValue receives
						// the state that Wow64RevertWow64FsRedirection needs to restore it.
						IntPtr oldValue = IntPtr.Zero;
						// On 32-bit Windows the call returns false; where kernel32 lacks the
						// export, binding throws and the catch below reports a 32-bit OS.
						if (Wow64DisableWow64FsRedirection(ref oldValue))
						{
							Console.WriteLine("[WoW64 redirection disabled]");

							// check the native System32 directory
							dirToCheck = winDir + "System32\\config\\systemprofile\\Desktop\\";
							CreateDirIfNeeded(dirToCreate: dirToCheck);

							dirToCheck = winDir + "System32\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\";
							CreateDirTreeIfNeeded(absDirPath: dirToCheck);

							dirToCheck = winDir + "System32\\config\\systemprofile\\AppData\\Roaming\\Microsoft\\Office\\Recent\\";
							CreateDirTreeIfNeeded(absDirPath: dirToCheck);

							dirToCheck = winDir + "System32\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\Content.MSO\\";
							CreateDirTreeIfNeeded(absDirPath: dirToCheck);

							dirToCheck = winDir + "System32\\config\\systemprofile\\Documents\\";
							CreateDirTreeIfNeeded(absDirPath: dirToCheck);

							// re-enable WoW64 redirection
							bool ret = Wow64RevertWow64FsRedirection(oldValue);
							Console.WriteLine(string.Format("[WoW64 redirection re-enabled : {0}]", ret ? "true" : "false"));
						}
						else
						{
							Console.WriteLine("WoW64 redirection NOT disabled!");
						}
					}
					catch
					{
						Console.WriteLine("WoW64 redirection is not possible. This must be a 32-bit OS.");
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				Console.WriteLine("failed.");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);

				return ex.Message;
			}
		}

		/// <summary>
		/// For 64-bit system and 64-bit process
		/// </summary>
		private string CheckDirs_from64BitProcess()
		{
			try
			{
				string winDir = Environment.GetEnvironmentVariable("windir");
				winDir = winDir.Replace("/", "\\");
				if (!winDir.EndsWith("\\"))
				{
					winDir += "\\";
				}

				// In a 64-bit process System32 is the native folder, so this covers the 64-bit
				// system profile.
				string dirToCheck = winDir + "System32\\config\\systemprofile\\Desktop\\";
				CreateDirIfNeeded(dirToCreate: dirToCheck);

				dirToCheck= winDir + "System32\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\";
				CreateDirTreeIfNeeded(absDirPath: dirToCheck);

				dirToCheck = winDir + "System32\\config\\systemprofile\\AppData\\Roaming\\Microsoft\\Office\\Recent\\";
				CreateDirTreeIfNeeded(absDirPath: dirToCheck);

				dirToCheck = winDir + "System32\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\Content.MSO\\";
				CreateDirTreeIfNeeded(absDirPath: dirToCheck);

				dirToCheck = winDir + "System32\\config\\systemprofile\\Documents\\";
				CreateDirTreeIfNeeded(absDirPath: dirToCheck);

				// if SysWOW64 exists, it's a 64-bit operating system
				if (Directory.Exists(winDir + "SysWOW64\\"))
				{
					// SysWOW64 is the folder that 32-bit processes see as System32; its profile
					// gets the same five paths.
					dirToCheck = winDir + "SysWOW64\\config\\systemprofile\\Desktop\\";
					CreateDirIfNeeded(dirToCreate: dirToCheck);

					dirToCheck= winDir + "SysWOW64\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\";
					CreateDirTreeIfNeeded(absDirPath: dirToCheck);

					dirToCheck = winDir + "SysWOW64\\config\\systemprofile\\AppData\\Roaming\\Microsoft\\Office\\Recent\\";
					CreateDirTreeIfNeeded(absDirPath: dirToCheck);

					dirToCheck = winDir + "SysWOW64\\config\\systemprofile\\AppData\\Local\\Microsoft\\Windows\\Temporary Internet Files\\Content.MSO\\";
					CreateDirTreeIfNeeded(absDirPath: dirToCheck);

					dirToCheck = winDir + "SysWOW64\\config\\systemprofile\\Documents\\";
					CreateDirTreeIfNeeded(absDirPath: dirToCheck);
				}

				return null;
			}
			catch (Exception ex)
			{
				Console.WriteLine("failed.");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);

				return ex.Message;
			}
		}

		/// <summary>
		/// Turns off file system redirection for the calling thread, stores the previous state in
		/// ptr, and returns false on failure.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

		/// <summary>
		/// Restores redirection using the exact value that the disable call wrote into ptr.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
	}
}
