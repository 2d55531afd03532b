using QBAT.TestInterface;
using QC.QTMDotNetKernelInterface.Environment;
using System;

namespace QBAT.Utils.Env
{
    /// <summary>
    /// One test's result entries in the host's "Test Results" window.
    /// </summary>
    public static class TestResultLog
    {
        private const string Window = "Test Results";

        /// <summary>
        /// Opens the entries of a new test.
        /// </summary>
        public static void StartTest(QSPREnvironment env)
        {
            env.DebugMessage.Write(Window, "---- Test started at " + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + " ----");
        }

        /// <summary>
        /// Writes one entry as "key: value".
        /// </summary>
        public static void Log(QSPREnvironment env, string key, string value)
        {
            env.DebugMessage.Write(Window, key + ": " + value);
        }

        /// <summary>
        /// Closes the test's entries with its result and duration.
        /// </summary>
        public static void EndTest(QSPREnvironment env, QBATTestResult result, TimeSpan duration)
        {
            env.DebugMessage.Write(Window, "---- Test ended: " + result + " after " + duration.TotalSeconds + " s ----");
        }
    }
}
