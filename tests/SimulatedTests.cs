/*
 * Checks the Simulated interface through HostSession by asserting the TestResult each command
 * returns and the lines it appends to host.Output. Run takes a command name plus key=value
 * arguments, and the tests pass Identifier= and interface settings there to address a device other
 * than the one given when the session was built.
 */
using QC.QTMInterface;
using Xunit;

namespace QBAT.Tests
{
    public class SimulatedTests
    {
        [Fact]
        public void EveryTestPassesAndLoadAndExecuteLogsTheTest()
        {
            HostSession host = new HostSession("Identifier=dut1", "TestInterfaceType=Simulated");

            Assert.Equal(TestResult.Passed, host.Run("ConfigureAndInitialize"));
            // The Arguments value "1 2" must come back unchanged in the test parameters line.
            Assert.Equal(TestResult.Passed, host.Run("LoadAndExecute", "TestName=blink", "Arguments=1 2"));
            Assert.Equal(TestResult.Passed, host.Run("SendArbitraryCommand"));
            Assert.Equal(TestResult.Passed, host.Run("Close"));

            Assert.Contains("[Debug] Executing test: blink", host.Output);
            Assert.Contains("[Debug] Test parameters: 1 2", host.Output);
            Assert.Contains("[Test Results] Detailed Test Result: Passed", host.Output);
        }

        [Fact]
        public void LoadAndExecuteOnAnIdentifierNeverConfiguredFails()
        {
            HostSession host = new HostSession("Identifier=dut1");
            host.Run("ConfigureAndInitialize");

            // dut2 was never configured, so LoadAndExecute fails without running anything, and the
            // logged message names dut2.
            Assert.Equal(TestResult.Failed, host.Run("LoadAndExecute", "Identifier=dut2"));
            Assert.Contains("[Debug] The identifier \"dut2\" has not been assigned.", host.Output);
        }

        [Fact]
        public void EachIdentifierGetsADeviceOfItsOwnTypeUntilItIsClosed()
        {
            HostSession host = new HostSession("Identifier=dut1");
            host.Run("ConfigureAndInitialize");

            // dut1 is still Simulated while dut2 asks for USB_Serial on COM99. The USB-specific
            // failure shows that each identifier is configured with its own interface type.
            Assert.Equal(TestResult.Failed, host.Run("ConfigureAndInitialize", "Identifier=dut2", "TestInterfaceType=USB_Serial", "COM_PORT=99"));
            Assert.Contains("[Test Results] Failure reason: The specified COM port (COM99) is not active.", host.Output);

            Assert.Equal(TestResult.Passed, host.Run("Close", "Identifier=dut1"));
            // No Identifier is given, so the session's dut1 is used. Because Close has just
            // removed dut1's assignment, the call fails.
            Assert.Equal(TestResult.Failed, host.Run("LoadAndExecute"));
            Assert.Contains("[Debug] The identifier \"dut1\" has not been assigned.", host.Output);
        }
    }
}
