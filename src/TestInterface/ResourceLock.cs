using System;
using System.Diagnostics;
using System.IO;

namespace QBAT.TestInterface
{
    /// <summary>
    /// A lock file "&lt;name&gt;.lock" holding the id of the process that owns a resource, such
    /// as a Trace32 port or a debug pod, so that other processes leave the resource alone.
    /// </summary>
    public class ResourceLock
    {
        private const string Extension = ".lock";

        private readonly string file;

        /// <summary>
        /// Takes the lock for this process.
        /// </summary>
        public ResourceLock(string folder, string name)
        {
            this.file = Path.Combine(folder, name + Extension);
            File.WriteAllText(this.file, Process.GetCurrentProcess().Id.ToString());
        }

        /// <summary>
        /// Releases the lock.
        /// </summary>
        public void Unlock()
        {
            File.Delete(this.file);
        }

        /// <summary>
        /// True when the lock file exists and names a running process other than this one.
        /// </summary>
        public static bool IsLockedByAnotherProcess(string folder, string name)
        {
            int owner = ReadOwner(Path.Combine(folder, name + Extension));
            return owner != Process.GetCurrentProcess().Id && IsRunning(owner);
        }

        /// <summary>
        /// Deletes the lock files whose process is gone.
        /// </summary>
        public static void CleanupAllLockFiles(string folder)
        {
            foreach (string file in Directory.GetFiles(folder, "*" + Extension))
            {
                if (!IsRunning(ReadOwner(file)))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// The owner's process id, or -1 when there is no lock file or it names none.
        /// </summary>
        private static int ReadOwner(string file)
        {
            try
            {
                int id;
                return int.TryParse(File.ReadAllText(file).Trim(), out id) ? id : -1;
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                return -1;
            }
        }

        private static bool IsRunning(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
