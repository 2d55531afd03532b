using QBAT.Utils.Env;
using QC.QTMDotNetKernelInterface.Defines;
using QC.QTMDotNetKernelInterface.Environment;

namespace QBAT.TestInterface
{
    /// <summary>
    /// base interface implementation for the QBAT related implementation, strongly typed
    /// </summary>
    public abstract class TestInterfaceBase<Tconfig,Tparams,Tcommand>:ITestInterface,IQSPREnvUtils  where Tconfig : TestConfig  where Tparams : TestParams  where Tcommand:TestCommand
    {
        /// <summary>
        /// constructor
        /// </summary>
        public TestInterfaceBase()
        {
            // Env stays null until assigned through the setter, so code running at construction
            // cannot rely on it.
            this.Env = null;
        }

        /// <summary>
        /// device initialization and configuration handling
        /// designer should override ConfigureAndInitializeDevice with the specified directives         
        /// </summary>
        /// <param name="config">
        /// this parameters contain info that user provided in QBAT dialog</param>
        public void ConfigureAndInitialize(TestConfig config)
        {
            // The cast throws InvalidCastException when config is not a Tconfig, before the driver
            // runs. A null config passes through as null, so ConfigureAndInitializeDevice must
            // handle null itself.
            this.ConfigureAndInitializeDevice((Tconfig)config);
        }

        protected abstract void ConfigureAndInitializeDevice(Tconfig config);

        /// <summary>
        /// test execution handling
        /// designer should override LoadAndExecuteTest with the specified directives         
        /// </summary>
        /// <param name="testParams">this is the test params</param>
        public QBATTestResult LoadAndExecute(TestParams testParams)
        {
            // Same rule as ConfigureAndInitialize: params of another type throw here, and null
            // reaches LoadAndExecuteTest unchanged.
            return this.LoadAndExecuteTest((Tparams)testParams);
        }

        protected abstract QBATTestResult LoadAndExecuteTest(Tparams testParams);

        /// <summary>
        /// release device resources
        /// designer should override this method with the specified directives         
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// arbitrary command handling
        /// designer should override SendArbCommand with the specified directives         
        /// </summary>
        /// <param name="arbCommand">this is the arbitrary command</param>
        public QBATTestResult SendArbitraryCommand(TestCommand arbCommand)
        {
            // A command of another TestCommand type throws InvalidCastException; null is passed on
            // to SendArbCommand.
            return this.SendArbCommand((Tcommand)arbCommand);
        }

        protected abstract QBATTestResult SendArbCommand(Tcommand cmd);

        /// <summary>
        /// public get/set of the environment
        /// </summary>
        public QSPREnvironment Env
        {
            get;
            set;
        }
    }
}
