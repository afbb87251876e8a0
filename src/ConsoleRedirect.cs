using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PelvoDex
{
    public class ConsoleRedirect : IDisposable
    {
        private MemoryStream memStream;
        private FileStream fs;
        private StreamWriter sw;

        private bool jallelixPathSet;
        private bool skipWritingToFile;

        public ConsoleRedirect()
        {
            // Continually capture all output to a memory stream. Later, once the install path is known,
            // it is written to App_Data\setup.log there; otherwise to setup.log in the same directory as the EXE.

            memStream = new MemoryStream();
            sw = new StreamWriter(memStream);
            sw.AutoFlush = true;
            Console.SetOut(sw);
            Console.WriteLine("-------------------------------------");
            Console.WriteLine(string.Format("Installer started at {0}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
        }

        public void SetJALLELIXPath(string installPath)
        {
            // Now that we know the install path -- we can create an App_Data subfolder
            // and begin writing to ".\setup.log", already containing what we captured to
            // memory...
            if (Directory.Exists(installPath) == false)
            {
                Directory.CreateDirectory(installPath);
            }

            if (Directory.Exists(installPath + @"App_Data\") == false)
            {
                Directory.CreateDirectory(installPath + @"App_Data\");
            }

            string pathLogFile = installPath + @"App_Data\setup.log";

            SetPath(pathLogFile);
        }

        private void SetExePath(string installPath)
        {
            // We know where we're running -- just write the file there.
            string pathLogFile = installPath + @"setup.log";
            SetPath(pathLogFile);
        }

        public void SetSkipWritingToFile()
        {
            skipWritingToFile = true;
        }

        private void SetPath(string absLogPath)
        {
            fs = new FileStream(absLogPath, FileMode.Append);
            sw = new StreamWriter(fs);
            sw.AutoFlush = true;
            Console.SetOut(sw);
            jallelixPathSet = true;
            memStream.Position = 0;

            using (StreamReader sr = new StreamReader(memStream))
            {
                while (!sr.EndOfStream)
                {
                    Console.WriteLine(sr.ReadLine());
                }
            }
        }

        private string GetInstallerDir()
        {
            string dirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (dirPath.EndsWith("\\") == false)
            {
                dirPath = dirPath + "\\";
            }

            return dirPath;
        }

        public void Dispose()
        {
            if (skipWritingToFile)
            {
                return;
            }

            if (jallelixPathSet == false)
            {
                // 'setup.log' not written at this point because we have no install path
                // we know of... just write to directory we're running from
                string exeFilepath = GetInstallerDir();
                SetExePath(exeFilepath);
            }

            if (sw != null && fs != null)
            {
                string dateTimeStr = DateTime.Now.ToLongTimeString();
                Console.WriteLine("[" + dateTimeStr + "] Closing installer.");

                sw.Flush();
                fs.Flush();

                sw.Close();
                fs.Close();

                sw.Dispose();
                fs.Dispose();

                sw = null;
                fs = null;

                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }
        }
    }
}
