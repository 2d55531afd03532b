using System;
using System.Diagnostics;
using System.IO;

namespace QBAT.Utils.ProcessMgmt
{
    public class QSaharaServer
    {
        private const string defaultQSaharaServerLocation = @"C:\Program Files (x86)\Talvavan\QPST\bin\QSaharaServer.exe";

        /// <summary>
        /// Searches PATH with where.exe (10 s limit) and falls back to the fixed install path. It
        /// throws FileNotFoundException if neither exists. If where prints several lines, the
        /// trimmed output is not one file path, so the fallback is used.
        /// </summary>
        public static string GetQSaharaServerExe()
        {
            // QSaharaServer doesn't have an MSBuild wrapper to automatically set the path.
            // So, we will search for manually
            ProcessStartInfo qSaharaWhere = new ProcessStartInfo();
            qSaharaWhere.FileName = "where.exe";
            qSaharaWhere.Arguments = "QSaharaServer";

            try
            {
                ProcessOutput result = ProcessRunner.ExecuteSync(qSaharaWhere, 10000);
                string path = result.StandardOutput.Trim();
                if (File.Exists(path))
                {
                    return path;
                }
            }
            catch (Exception)
            { /* No worries - let's check the default install location as an alternative */ }

            if (File.Exists(defaultQSaharaServerLocation))
            {
                return defaultQSaharaServerLocation;
            }
            throw new FileNotFoundException("Can not find QSaharaServer on this system. Please install the latest version of QSPT or add QSaharaServer to the system path.");
        }

        /// <summary>
        /// Throws before searching for the tool if the ELF is missing. The working directory is the
        /// ELF's folder, so the argument carries only the file name. Runs over 10 s are killed.
        /// </summary>
        public static ProcessOutput LoadELF(string elfFilePath, string comPort)
        {
            if (!File.Exists(elfFilePath))
            {
                throw new FileNotFoundException($"The specified ELF file {elfFilePath} does not exist.");
            }

            string exe = GetQSaharaServerExe();

            ProcessStartInfo qSaharaServerInfo = new ProcessStartInfo()
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(elfFilePath),
                // COM#
                // Catch-22. QSaharaServer likes -p \\\\.\\COM# while QPSTServer likes -p COM#
                // -s 13 is to choose a module to download. The file name is quoted, as it may hold spaces.
                Arguments = $"-p \\\\.\\{comPort} -s \"13:{Path.GetFileName(elfFilePath)}\"",
            };


            return ProcessRunner.ExecuteSync(qSaharaServerInfo, 10000);
        }
    }
}
