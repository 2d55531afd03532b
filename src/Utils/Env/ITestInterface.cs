/*
 * Declares the shared vocabulary of the test framework: result codes, sequencing and setup
 * options, and the contracts for the config, params and command objects each interface consumes.
 * ITestInterface is the common entry point, and each concrete interface, such as USB, uses its own
 * TestConfig, TestParams and TestCommand sub-interfaces. SupportedTestInterfaces maps each
 * selectable kind to its implementing class through FactoryCreateType attributes.
 */
using QBAT.Utils.Env;
using QC.QTMDotNetKernelInterface.Environment;

namespace QBAT.Utils.Env
{
    public interface IQSPREnvUtils
    {
        QSPREnvironment Env { get; }
    }
}

namespace QBAT.TestInterface
{
    public enum InitCommandFormat
    {
        TEXT,
        TEXT_FILE,
        BIN,
        BIN_FILE
    }

    public enum PodType
    {
        USB,
        NET
    }

    /// <summary>
    /// The USB interface returns Passed for an empty test name, NotRun when unconfigured or
    /// disconnected, and NotSupported for an unknown test name.
    /// </summary>
    public enum QBATTestResult
    {
        Passed,
        Failed,
        Inconclusive,
        NotSupported,
        NotRun,
    }

    public enum SequenceControl
    {
        LOAD_RUN_RESULTS,
        LOAD_DEBUG_RESULTS,
        LOAD_RESET,
        LOAD_RUN,
        LOAD,
    }

    /// <summary>
    /// The member name is what a configuration selects, and the attribute names the class created;
    /// USB_Serial maps to the USB class.
    /// </summary>
    public enum SupportedTestInterfaces
    {
        [FactoryCreateType(typeof(Simulated))]
        Simulated,
        [FactoryCreateType(typeof(T32_Lauterbach))]
        T32_Lauterbach,
        [FactoryCreateType(typeof(USB))]
        USB_Serial,
    }

    public enum SystemSetup
    {
        ONCE,
        PRE,
        POST,
        BOTH,
        NONE,
    }

    public interface ITestInterface : IQSPREnvUtils
    {
        /// <summary>
        /// Adds a setter to Env; this declaration hides the get-only member of IQSPREnvUtils.
        /// </summary>
        QSPREnvironment Env { get; set; }

        void ConfigureAndInitialize(TestConfig config);
        QBATTestResult LoadAndExecute(TestParams testParams);
        QBATTestResult SendArbitraryCommand(TestCommand cmd);
        void Close();
    }

    public interface TestConfig
    {
        SupportedTestInterfaces TestInterfaceType { get; set; }
        string Identifier { get; set; }
    }

    public interface TestParams
    {
        string Identifier { get; set; }
        string TestName { get; set; }
        string Arguments { get; set; }
    }

    public interface TestCommand
    {
        string Identifier { get; set; }
    }


    public interface T32_Config : TestConfig
    {
        string Node { get; set; }
        int NumPods { get; set; }
        int Port { get; set; }
        int PacketLen { get; set; }
        string T32_Exe { get; set; }
        string WorkingDirectory { get; set; }
        PodType PodType { get; set; }
        int InstanceID { get; set; }
        int CoreID { get; set; }
        InitCommandFormat InitCommandFormat { get; set; }
        string InitCommands { get; set; }
        string SHARED_MEM_ADDR { get; set; }
        string SHARED_MEM_SIZE { get; set; }
        string PASS_FAIL_ADDR { get; set; }
        string PASS_FAIL_SIZE { get; set; }
        string INSTRUCTION_SIZE { get; set; }
    }

    public interface T32_Params : TestParams
    {
        string BinFile { get; set; }
        SequenceControl SequenceControl { get; set; }
        SystemSetup SystemSetup { get; set; }
        int JTAG_TimeoutMs { get; set; }
    }

    public interface T32_Command : TestCommand
    {
        string JTAG_ArbCommand { get; set; }
        int JTAG_ArbCmdTimeoutMs { get; set; }
    }

    public interface USB_Config : TestConfig
    {
        /// <summary>
        /// May be empty to request auto-detection, a port name, or a bare number; USB normalizes it
        /// in place, so "7" becomes "COM7".
        /// </summary>
        string COM_PORT { get; set; }
        /// <summary>
        /// May be relative; USB resolves it with ResolveRelativePath and overwrites this value with
        /// the result.
        /// </summary>
        string ELF_File { get; set; }
    }

    public interface USB_Params : TestParams
    {
        /// <summary>
        /// Passed to the protocol's RunTest as the timeout, in milliseconds, for one test.
        /// </summary>
        int USB_TimeoutMs { get; set; }
    }

    public interface USB_Command : TestCommand
    {
        string USB_ArbCommand { get; set; }
        /// <summary>
        /// Passed to GetResponse as the time, in milliseconds, to wait for the reply to an
        /// arbitrary command.
        /// </summary>
        int USB_ArbCmdTimeoutMs { get; set; }
    }
}
