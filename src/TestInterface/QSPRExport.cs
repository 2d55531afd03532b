/*
 * Exposes a set of QSPR-visible tests and the input parameters they read, and keeps the hardware
 * interfaces they drive. Each public test passes its Execute method to Wrap, which opens a result
 * log, turns any exception into Failed with the reason logged, records the duration and converts
 * the QBATTestResult into a QSPR TestResult. The Execute methods share a dictionary keyed by
 * Identifier. ConfigureAndInitialize must register an identifier before LoadAndExecute or
 * SendArbitraryCommand can use it, and Close removes the entry again. The class implements the
 * config, params and command interfaces of the device types, so it hands itself to the device,
 * which reads the properties it needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using QC.QTMDotNetKernelInterface;
using QC.QTMDotNetKernelInterface.Environment;
using QC.QTMInterface;
using System.Windows.Forms;
using static QBAT.Utils.Env.IQSPREnvUtilsExtensions;

namespace QBAT.TestInterface
{
    /// <summary>
    /// This class provides the QSPR interface to the underlying C# Test Interface 
    /// that is used to abstract communication between the computer and various pieces of hardware.
    /// Any QSPR visible test methods are preceded by the "QTMTest" attribute.
    /// Any QSPR visible parameters are preceded by the "QTMParameter" attribute.
    /// </summary>
    public class QSPRExport : QSPRTest, T32_Config, T32_Params, T32_Command, SimulatedConfig, SimulatedParams, SimulatedArbCommands,
        QBAT.Utils.Env.IQSPREnvUtils, USB_Config, TestConfig, USB_Params, TestParams, USB_Command, TestCommand
    {
        /// <summary>
        /// Holds the interface configured most recently. ExecuteConfigureAndInitialize creates a new
        /// one for an identifier that is not registered and reconfigures the registered one
        /// otherwise.
        /// </summary>
        private ITestInterface device;

        #region Common Parameters

        #region VERSION 1.2.0
        /// <summary>
        /// Group header for the Trace32 parameters: the properties that follow name it as their
        /// ParentName, and its TestList covers the three tests that show any of them.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, Description = "Parameter Group",
            TestList = "ConfigureAndInitialize, LoadAndExecute, SendArbitraryCommand")]
        public string JTAG_T32 { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "localhost",
            Description = "The hostname or IP address of the device if connected using Ethernet.")]
        public string Node { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "1",
            Description = "The number of debug pods that are connected to the PC via USB.")]
        public int NumPods { get; set; }

        /// <summary>
        /// Only the preferred port; the description says a free one is chosen if this one is taken,
        /// and that choice is not made in this class.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "20010",
            Description = "The preferred port number to communicate to Trace32 instance. If this port is taken, the next free one will be automatically used.")]
        public int Port { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "1024",
            Description = "The size of the packets for communication with Trace32 instance.")]
        public int PacketLen { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = @"C:\T32\bin\windows64\T32marm64.exe", DisplayHint = DisplayHints.FilePath,
            Description = "The full filepath to the launcher application for Trace32. Requires that Trace32 is already installed on this machine.")]
        public string T32_Exe { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = @"",
            DisplayHint = DisplayHints.FilePath,
            Description = "The root working directory for the Trace32 instance.")]
        public string WorkingDirectory { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "0",
            Description = "The mechanism by which the JTAG hardware is connected to the computer.")]
        public PodType PodType { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "0",
            Description = "The format in which the initialization commands are provided.")]
        public InitCommandFormat InitCommandFormat { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "",
            Description = "A list of commands to execute to get the target into a running state. Different formats accepted (see InitCommandFormat for details).")]
        public string InitCommands { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "0",
            Description = "The index of the JTAG HW in a podbus chain. (for fusion targets and advanced configurations)")]
        public int InstanceID { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "1",
            Description = "The id of the core to debug for this JTAG instance (for multi-core debugging)")]
        public int CoreID { get; set; }

        /// <summary>
        /// Kept as a string with no DefaultValue, like the other shared-memory and instruction-size
        /// values below; the "0x" hex form the description asks for is not checked in this class.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            Description = "The address of the shared memory on the target. Must be provided in hex and start with \"0x\"")]
        public string SHARED_MEM_ADDR { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            Description = "The size of the shared memory block on the target. Must be provided in hex and start with \"0x\"")]
        public string SHARED_MEM_SIZE { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            Description = "The address of the shared memory on the target containing pass/fail information. Must be provided in hex and start with \"0x\"")]
        public string PASS_FAIL_ADDR { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            Description = "The size of the pass/fail block of shared memory on the target. Must be provided in hex and start with \"0x\"")]
        public string PASS_FAIL_SIZE { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "ConfigureAndInitialize",
            Description = "The size of an instruction for the program counter. Must be provdided in hex and start with \"0x\"")]
        public string INSTRUCTION_SIZE { get; set; }

        /// <summary>
        /// The path may be relative, per its description; this class passes it on unresolved as
        /// part of the params object.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "LoadAndExecute", DisplayHint = DisplayHints.FilePath,
            Description = "The relative or full path to the binary file to load onto the target.")]
        public string BinFile { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "LoadAndExecute",
            DefaultValue = "LOAD_RUN_RESULTS",
            Description = "The sequence of operations to perform:\n\n" +
            "LOAD_RUN_RESULTS: Load the binary, run the test, interact with tests and collect results. Pass/fail is determined by the test result.\n" +
            "LOAD_DEBUG_RESULTS: Load the binary, show source code, run the test to main(). Interactive tests will still be connected from QSPR.\n" +
            "LOAD_RESET: Load the binary, show source code. Interactive tests will still be connected from QSPR.\n" +
            "LOAD_RUN: Load the binary, and start the test. Interactive tests will be disconnected from QSPR.\n" +
            "LOAD: Load the binary, show source code, and run the test only to main(). Interactive tests will be disconnected from QSPR.\n")]
        public SequenceControl SequenceControl { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "LoadAndExecute",
            DefaultValue = "ONCE",
            Description = "When to run the init sequence provided during configuration:\n\n" +
            "NONE: Don't run the init sequence for this test.\n" +
            "ONCE: Only run the init sequence once at the start of a group of tests.\n" +
            "      This keeps an internal flag which keeps track of when init sequence has been run.\n" +
            "      Resets when target goes down, test times out, on init sequence failure, or when Trace32 is closed.\n" +
            "PRE:  Run the init sequence before loading this test.\n" +
            "POST: Run the init sequence after operations are complete.\n" +
            "BOTH: Run the init sequence before loading and after operations are complete.\n")]
        public SystemSetup SystemSetup { get; set; }

        /// <summary>
        /// Shares the ArgumentName "Timeout" with JTAG_ArbCmdTimeoutMs; their TestLists differ
        /// (LoadAndExecute vs SendArbitraryCommand), so the two never appear on the same test.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "LoadAndExecute",
            DefaultValue = "-1",
            UnitOfMeasure = "ms",
            ArgumentName = "Timeout",
            Description = "Timeout in milliseconds. -1 is no timeout.")]
        public int JTAG_TimeoutMs { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "SendArbitraryCommand",
            Description = "The semicolon-delimited list of arbitrary commands to send to the Trace32 instance.")]
        public string JTAG_ArbCommand { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "JTAG_T32",
            TestList = "SendArbitraryCommand",
            DefaultValue = "-1",
            UnitOfMeasure = "ms",
            ArgumentName = "Timeout",
            Description = "Timeout in milliseconds. -1 is no timeout.")]
        public int JTAG_ArbCmdTimeoutMs { get; set; }
        #endregion

        /// <summary>
        /// Group header for the shared parameters; its empty TestList matches Identifier's below.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, Description = "Parameter Group",
            TestList = "")]
        public string GENERAL { get; set; }

        /// <summary>
        /// Key into openInterfaces for every Execute method. A null value makes the Dictionary
        /// lookup throw ArgumentNullException, which Wrap reports as Failed.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "GENERAL",
            TestList = "",
            Description = "The unique name to identify which hardware to use or assign.")]
        public string Identifier { get; set; }

        /// <summary>
        /// Only read while Identifier is not registered; see ExecuteConfigureAndInitialize.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "GENERAL",
            TestList = "ConfigureAndInitialize",
            DefaultValue = "Simulated",
            Description = "The type of hw to configure and initialize.")]
        public SupportedTestInterfaces TestInterfaceType { get; set; }

        /// <summary>
        /// Also satisfies SimulatedParams.TestName, which the Simulated device writes to its debug
        /// log during LoadAndExecute.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "GENERAL",
            TestList = "LoadAndExecute",
            Description = "The name of the test to be executed.")]
        public string TestName { get; set; }

        /// <summary>
        /// Also satisfies SimulatedParams.Arguments; it is passed on as one string and not split
        /// here.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "GENERAL",
            TestList = "LoadAndExecute",
            Description = "The space-delimited list of arguments to be set for this test.")]
        public string Arguments { get; set; }
        #endregion

        #region VERSION 1.2.0 COMMON
        // This needs to be contained on the QSPR side due to QSPR Environment restrictions
        private Dictionary<string, ITestInterface> openInterfaces = new Dictionary<string, ITestInterface>();

        /// <summary>
        /// Constructor for a QSPR test.
        /// DO NOT MODIFY
        /// </summary>
        /// <param name="env"></param>
        public QSPRExport(QSPREnvironment env)
            : base(env)
        {
            // "Debug" is the same window name that Wrap and the Execute methods write their
            // messages to.
            Env.DebugMessage.SetDebugWindowInFocus("Debug");
        }

        /// <summary>
        /// Configures and initializes the test interface and the target. Will reconfigure and reinitiailze if identifier is already assigned.
        /// </summary>
        /// <returns>Object, not really needed at higher levels</returns>
        [QTMTest(Description = "Configures and initializes the test interface and the target." +
                               " Will reconfigure and reinitiailze if identifier is already assigned.")]
        public object ConfigureAndInitialize()
        {
            // The boxed TestResult that Wrap returns is what QSPR sees as this test's outcome.
            return Wrap(Env, ExecuteConfigureAndInitialize);
        }

        /// <summary>
        /// Loads and executes the specified test binary onto the DUT.
        /// </summary>
        /// <returns>Object, not really needed at higher levels</returns>
        [QTMTest(Description = "Loads and executes the specified test binary onto the DUT.")]
        public object LoadAndExecute()
        {
            // Fails through Wrap when the identifier was never configured, or was closed since.
            return Wrap(Env, ExecuteLoadAndExecute);
        }

        /// <summary>
        /// Sends an arbitrary command to the DUT.
        /// </summary>
        /// <returns>Object, not really needed at higher levels</returns>
        [QTMTest(Description = "Sends an arbitrary command to the DUT.")]
        public object SendArbitraryCommand()
        {
            // Same identifier check as LoadAndExecute, but the device's SendArbitraryCommand reads
            // the *_ArbCommand parameters instead.
            return Wrap(Env, ExecuteSendArbitraryCommand);
        }

        /// <summary>
        /// Closes the DUT and cleans up associated resources.
        /// </summary>
        /// <returns>Object, not really needed at higher levels</returns>
        [QTMTest(Description = "Closes the DUT and cleans up associated resources.")]
        public object Close()
        {
            // Close passes even for an unknown identifier; see ExecuteClose.
            return Wrap(Env, ExecuteClose);
        }
        #endregion

        #region VERSION 1.2.0 INTERNAL
        /// <summary>
        /// TryGetValue writes into the device field, so after this method the field holds either
        /// the registered interface or, if the lookup misses, the new one from the factory.
        /// </summary>
        private QBATTestResult ExecuteConfigureAndInitialize()
        {
            // The type is chosen only when the identifier is not registered yet. After that,
            // TestInterfaceType has no effect and the identifier's device is reconfigured.
            if (!openInterfaces.TryGetValue(Identifier, out device))
            {
                // The factory throws DeveloperException if the enum value lacks a
                // FactoryCreateType attribute or names a type that is not an ITestInterface; Wrap
                // then logs the message and nothing is registered.
                device = TestInterfaceFactory.CreateNew(TestInterfaceType);
            }
            // Set before configuring so that the device logs through the current test's
            // environment; a reused device gets its Env replaced on each call.
            device.Env = Env;
            // If this throws, the steps below are skipped: a new device stays unregistered, while
            // an already registered one keeps its entry.
            device.ConfigureAndInitialize(this);
            // Remove followed by Add replaces the entry. Remove does nothing for a new key, and
            // Add alone would throw ArgumentException for a key that is already present.
            openInterfaces.Remove(Identifier);
            openInterfaces.Add(Identifier, device);
            return QBATTestResult.Passed;
        }

        /// <summary>
        /// Looks the identifier up on every call, so one QSPRExport can drive several devices by
        /// changing Identifier between tests.
        /// </summary>
        private QBATTestResult ExecuteLoadAndExecute()
        {
            if (!openInterfaces.ContainsKey(Identifier))
            {
                // Returns Failed rather than throwing, so this message goes only to the debug
                // window and not to the "Failure reason" entry that Wrap's catch writes.
                this.Env.DebugMessage.Write("Debug", "The identifier \"" + Identifier + "\" has not been assigned. Run ConfigureAndInitialize for this device first.");
                return QBATTestResult.Failed;
            }
            // This local hides the device field, and the field is not updated here.
            ITestInterface device = openInterfaces[Identifier];
            // Whatever result the device returns is passed on to Wrap for mapping, including
            // NotRun or NotSupported.
            return device.LoadAndExecute(this);
        }

        private QBATTestResult ExecuteSendArbitraryCommand()
        {
            if (!openInterfaces.ContainsKey(Identifier))
            {
                this.Env.DebugMessage.Write("Debug", "The identifier \"" + Identifier + "\" has not been assigned. Run ConfigureAndInitialize for this device first.");
                return QBATTestResult.Failed;
            }
            ITestInterface device = openInterfaces[Identifier];
            return device.SendArbitraryCommand(this);
        }

        private QBATTestResult ExecuteClose()
        {
            ITestInterface device = null;
            // An unknown identifier leaves device null, so nothing is closed and the test still
            // passes. A closed identifier is unregistered and needs ConfigureAndInitialize again.
            openInterfaces.TryGetValue(Identifier, out device);
            // If Close throws, the Remove below is skipped and the identifier stays registered,
            // while Wrap reports Failed.
            device?.Close();
            openInterfaces.Remove(Identifier);
            return QBATTestResult.Passed;
        }

        /// <summary>
        /// Runs on the finalizer thread and closes every interface still registered.
        /// </summary>
        ~QSPRExport()
        {
            // A copy of the keys is needed because each Close removes its identifier from
            // openInterfaces, and removing during a live enumeration of Keys would throw.
            var identifiers = openInterfaces.Keys.ToList();
            foreach (string id in identifiers)
            {
                // ExecuteClose reads Identifier, so it is set before each call. It is left at the
                // last identifier closed.
                Identifier = id;
                // Goes through Wrap, so each remaining identifier produces its own test-log entry
                // and duration.
                Close();
            }
        }

        /// <summary>
        /// This method will wrap all above tests to provide popups on exceptions and logging.
        /// Each above test should use this to wrap their actual implementaitons.
        /// </summary>
        /// <param name="Env">The Env reference the test interface has.</param>
        /// <param name="testMethod">The method to execute. This will be one of the Execute* methods.</param>
        /// <returns></returns>
        internal static object Wrap(QSPREnvironment Env, Func<QBATTestResult> testMethod)
        {
            // Captured before StartTest, so the logged duration also includes the time spent
            // opening the log.
            DateTime time_start = DateTime.Now;
            // Overwritten by the test's return value or, if anything in the try throws, by Failed
            // in the catch.
            QBATTestResult testResult = QBATTestResult.Inconclusive;
            try
            {
                // Start the Test Result Log
                QBAT.Utils.Env.TestResultLog.StartTest(Env);
                testResult = testMethod();
            }
            catch (Exception e)
            {
                // Month/day/year with a 24-hour clock, prefixed to the message in the debug window
                // only.
                string time = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                Env.DebugMessage.Write("Debug", "[" + time + "] " + e.Message);
                // The short message is logged for the user. The next line logs ToString, which
                // adds the exception type, the stack trace and any inner exceptions.
                QBAT.Utils.Env.TestResultLog.Log(Env, "Failure reason", e.Message);
                QBAT.Utils.Env.TestResultLog.Log(Env, "Failure details (for developers)", e.ToString());
                testResult = QBATTestResult.Failed;
            }
            finally
            {
                // Try to log the time the test ran.
                var time_end = DateTime.Now;
                // Runs in finally, so the duration and result are logged even when the test threw.
                TimeSpan ts = time_end - time_start;
                // TotalSeconds keeps the fraction: a 1500 ms run is logged as 1.5, with the
                // decimal separator of the current culture.
                QBAT.Utils.Env.TestResultLog.Log(Env, "Test Duration (s)", ts.TotalSeconds.ToString());
                QBAT.Utils.Env.TestResultLog.Log(Env, "Detailed Test Result", testResult.ToString());
                // EndTest gets the detailed QBATTestResult, not the TestResult that is returned
                // below.
                QBAT.Utils.Env.TestResultLog.EndTest(Env, testResult, ts);
            }
            // Passed, Failed and Inconclusive map one-to-one. NotRun and NotSupported both become
            // Error, and any other value becomes Failed.
            return testResult switch
            {
                QBATTestResult.Passed => TestResult.Passed,
                QBATTestResult.Failed => TestResult.Failed,
                QBATTestResult.Inconclusive => TestResult.Inconclusive,
                QBATTestResult.NotRun => TestResult.Error,
                QBATTestResult.NotSupported => TestResult.Error,
                _ => TestResult.Failed,
            };
        }
        #endregion
        #region USB
        #region VERSION 2.0.0
        /// <summary>
        /// Group header for the USB parameters, shown on the same three tests as the JTAG_T32
        /// group.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, Description = "Parameter Group",
            TestList = "ConfigureAndInitialize, LoadAndExecute, SendArbitraryCommand")]
        public string USB { get; set; }

        /// <summary>
        /// Read at configuration time, unlike BinFile for Trace32, which is read by LoadAndExecute.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "USB",
            TestList = "ConfigureAndInitialize", DisplayHint = DisplayHints.FilePath,
            Description = "The relative or full path to the ELF file to load onto the target.")]
        public string ELF_File { get; set; }

        /// <summary>
        /// Kept as a string because both "COM14" and "8" are accepted per its description; turning
        /// it into a port is not done in this class.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "USB",
            TestList = "ConfigureAndInitialize",
            Description = "The COM Port the target is connected on. Leave blank for auto-detection. If multiple targets are connected, this must be specified.\n\n" +
            "Example 1: \"COM14\" - to indicate com port number 14\n" +
            "Example 2: \"8\" - to indicate com port number 8")]
        public string COM_PORT { get; set; }
        
        /// <summary>
        /// Unlike the JTAG timeouts, this one and USB_ArbCmdTimeoutMs have no ArgumentName.
        /// </summary>
        [QTMParameter(ParameterIOType.Input, ParentName = "USB",
            TestList = "LoadAndExecute",
            DefaultValue = "-1",
            UnitOfMeasure = "ms",
            Description = "Timeout in milliseconds. -1 is no timeout.")]
        public int USB_TimeoutMs { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "USB",
            TestList = "SendArbitraryCommand",
            Description = "The single command-string to send to the executable running on the target.")]
        public string USB_ArbCommand { get; set; }

        [QTMParameter(ParameterIOType.Input, ParentName = "USB",
            TestList = "SendArbitraryCommand",
            DefaultValue = "-1",
            UnitOfMeasure = "ms",
            Description = "Timeout in milliseconds. -1 is no timeout.")]
        public int USB_ArbCmdTimeoutMs { get; set; }
        #endregion
        #endregion

        /// <summary>
        /// Explicit implementation, so it is visible only through IQSPREnvUtils. It gives the
        /// extension methods imported from IQSPREnvUtilsExtensions the same environment that the
        /// QSPRTest base holds.
        /// </summary>
        QSPREnvironment QBAT.Utils.Env.IQSPREnvUtils.Env
        {
            get { return base.Env; }
        }
    }
}
