/*
 * Stands in for hardware: every operation only writes debug lines and reports Passed.
 * ConfigureAndInitializeDevice sets a flag, and until it is set, loading a test or sending a
 * command throws QBATTestException, which Wrap turns into Failed. The config and command
 * interfaces add nothing to their bases, and the params interface asks for the test name and
 * arguments that QSPRExport supplies.
 */
using QC.QTMDotNetKernelInterface.Environment;
using static QBAT.Utils.Env.IQSPREnvUtilsExtensions;

namespace QBAT.TestInterface
{
    /// <summary>
    /// Arbitrary command.
    /// </summary>
    public interface SimulatedArbCommands : TestCommand
    {
    }

    /// <summary>
    /// Configuration for the Simulated device.
    /// </summary>
    public interface SimulatedConfig : TestConfig
    {
    }

    /// <summary>
    /// Parameters for the TestName test on the Simulated device.
    /// </summary>
    public interface SimulatedParams : TestParams
    {
        /// <summary>
        /// Read only to write it into the debug log; no test is looked up by this name.
        /// </summary>
        string TestName { get; }

        string Arguments { get; }
    }

    /// <summary>
    /// Simulated test interface. Used for testing.
    /// </summary>
    public class Simulated : TestInterfaceBase<SimulatedConfig, SimulatedParams, SimulatedArbCommands>
    {
        /// <summary>
        /// Only ever set to true. Close does not clear it, so a closed instance would still count
        /// as configured.
        /// </summary>
        private bool Configured { get; set; } = false;

        protected override void ConfigureAndInitializeDevice(SimulatedConfig config)
        {
            this.DebugLog("Configuring Simulated Hardware...");
            this.DebugLog("Initializing Simulated Hardware...");
            this.DebugLog("Done!");
            Configured = true;
        }

        protected override QBATTestResult LoadAndExecuteTest(SimulatedParams testParams)
        {
            if (!this.Configured)
            {
                // The message becomes the "Failure reason" entry that Wrap logs.
                throw new QBATTestException("Simulated device must be configured and initialized first.");
            }
            this.DebugLog("Loading test onto simulated hardware...");
            this.DebugLog("Executing test: " + testParams.TestName);
            this.DebugLog("Test parameters: " + testParams.Arguments);
            this.DebugLog("Done!");
            return QBATTestResult.Passed;
        }

        /// <summary>
        /// The command object is not read, so any arbitrary-command text is ignored.
        /// </summary>
        protected override QBATTestResult SendArbCommand(SimulatedArbCommands cmd)
        {
            if (!this.Configured)
            {
                throw new QBATTestException("Simulated device must be configured and initialized first.");
            }
            this.DebugLog("Sending an simulated command to the simulated hardware...");
            this.DebugLog("Done!");
            return QBATTestResult.Passed;
        }

        public override void Close()
        {
            this.DebugLog("Shutting down simulated hardware...");
            this.DebugLog("Done!");
        }
    }
}
