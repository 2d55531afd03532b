using System;
using System.Diagnostics;
using System.Management;

namespace QBAT.Utils.ProcessMgmt
{
    /// <summary>
    /// Process relations read through WMI.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// The process that started this one, or null when it is gone.
        /// </summary>
        public static Process GetParentProcess(this Process process)
        {
            string query = "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + process.Id;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", query))
            {
                foreach (ManagementBaseObject found in searcher.Get())
                {
                    try
                    {
                        return Process.GetProcessById(Convert.ToInt32(found["ParentProcessId"]));
                    }
                    catch (ArgumentException)
                    {
                        // No process runs under that id any more.
                        return null;
                    }
                }
            }
            return null;
        }
    }
}
