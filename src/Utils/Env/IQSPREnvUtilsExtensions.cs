using System.IO;

namespace QBAT.Utils.Env
{
    /// <summary>
    /// Logging and path helpers for anything that holds the host environment.
    /// </summary>
    public static class IQSPREnvUtilsExtensions
    {
        /// <summary>
        /// Writes text to the host's "Debug" window.
        /// </summary>
        public static void DebugLog(this IQSPREnvUtils utils, string text)
        {
            utils.Log("Debug", text);
        }

        /// <summary>
        /// Writes text to the named host window.
        /// </summary>
        public static void Log(this IQSPREnvUtils utils, string window, string text)
        {
            utils.Env.DebugMessage.Write(window, text);
        }

        /// <summary>
        /// Adds a result entry to the current test's log; several values are joined by commas.
        /// </summary>
        public static void LogTestResult(this IQSPREnvUtils utils, string key, params string[] values)
        {
            TestResultLog.Log(utils.Env, key, string.Join(", ", values));
        }

        /// <summary>
        /// Keeps a rooted path; resolves a relative one, "" included, against the current directory.
        /// </summary>
        public static string ResolveRelativePath(this IQSPREnvUtils utils, string path)
        {
            return Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), path));
        }
    }
}
