/*
 * Drives the T32_Lauterbach interface through HostSession against the trace32 program under
 * stubs/T32. xUnit builds a fresh instance per test, so the constructor rewrites the .prg scripts
 * and Dispose closes the session afterwards. The session's PASS_FAIL_ADDR of 0x1000 is the word
 * those scripts set, which decides Passed or Failed. Logged IDs show the first port tried is
 * 20010, with 20011 and 20012 reached by a lock file or an explicit Port.
 */
using QC.QTMInterface;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace QBAT.Tests
{
    /// <summary>
    /// T32_Lauterbach against the Trace32 stand-in (stubs/T32). Run with MONO_IOMAP=all, so that
    /// the C:\Temp\QBAT\ paths land in the working directory.
    /// </summary>
    public class T32Tests : IDisposable
    {
        /// <summary>
        /// CodeBase is a file URI, so LocalPath turns it into a path. Going up four directories
        /// from the assembly's folder reaches the folder holding stubs.
        /// </summary>
        private static readonly string Trace32 = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(T32Tests).Assembly.CodeBase).LocalPath), "../../../../stubs/T32/trace32"));

        /// <summary>
        /// PASS_FAIL_ADDR 0x1000 must match the address that pass.prg and fail.prg write, or
        /// neither result could be checked.
        /// </summary>
        private readonly HostSession host = new HostSession("Identifier=dut1", "TestInterfaceType=T32_Lauterbach",
            "T32_Exe=" + Trace32, "InitCommands=SYStem.Up", "SHARED_MEM_ADDR=0x2000", "SHARED_MEM_SIZE=0x100",
            "PASS_FAIL_ADDR=0x1000", "PASS_FAIL_SIZE=0x4", "INSTRUCTION_SIZE=0x4");

        public T32Tests()
        {
            // Where MONO_IOMAP=all puts C:\Temp\QBAT\ (Directory.CreateDirectory does not map it).
            Directory.CreateDirectory("C:/Temp/QBAT");
            // pass.prg prints "started" to the terminal and stores 1 at 0x1000, giving the
            // terminal log and the Passed result asserted later. fail.prg stores 0 there.
            File.WriteAllText("pass.prg", "TERM.OUT started\nData.Set 0x1000 %Long 1\n");
            File.WriteAllText("fail.prg", "Data.Set 0x1000 %Long 0\n");
        }

        public void Dispose()
        {
            // Runs after every test, even a failing one, so Trace32 does not keep holding its
            // port. In tests that already closed, this is a second Close.
            this.host.Run("Close");
        }

        [Fact]
        public void ConfigureLogsThePodAndDongleSerialsAndCloseEndsTrace32()
        {
            Assert.Equal(TestResult.Passed, this.host.Run("ConfigureAndInitialize"));
            Assert.Contains("[Test Results] PRINT IFCONFIG.DEVICENAME(): POD SN SIMPOD1", this.host.Output);
            Assert.Contains("[Test Results] PRINT VERSION.SERIAL.CABLE(): DONGLE SN C00000000001", this.host.Output);

            Assert.Equal(TestResult.Passed, this.host.Run("Close"));
            // The exit line is written after Close returns, so the test polls Output for up to
            // 5000 ms rather than checking once.
            Assert.True(SpinWait.SpinUntil(() => this.host.Output.Contains("[Debug] Trace 32 application has exited."), 5000));
        }

        [Fact]
        public void ReconfiguringWithAnotherPortRelaunchesTrace32()
        {
            this.host.Run("ConfigureAndInitialize");

            // A different Port on an already configured identifier ends the running Trace32 and
            // starts a new one under ID T32_20012.
            Assert.Equal(TestResult.Passed, this.host.Run("ConfigureAndInitialize", "Port=20012"));
            Assert.Contains("[Debug] Trace 32 application has exited.", this.host.Output);
            Assert.Contains("[Test Results] T32 ID: T32_20012", this.host.Output);
        }

        [Fact]
        public void LoadRunResultsReturnsWhatTheProgramSets()
        {
            this.host.Run("ConfigureAndInitialize");

            // The surrounding spaces in " 1 2 " are trimmed in the logged arguments.
            Assert.Equal(TestResult.Passed, this.host.Run("LoadAndExecute", "TestName=blink", "BinFile=pass.prg", "Arguments= 1 2 "));
            Assert.Contains("[Test Results] Arguments: 1 2", this.host.Output);
            Assert.Contains("[Test Results] T32_20010 Terminal Logs: started", this.host.Output);

            // fail.prg leaves 0 in the pass/fail word, so the same session reports Failed.
            Assert.Equal(TestResult.Failed, this.host.Run("LoadAndExecute", "BinFile=fail.prg"));
        }

        [Fact]
        public void BinInitCommandsReachTrace32Decoded()
        {
            // "Var.Assign QBAT_INIT=1"
            this.host.Run("ConfigureAndInitialize", "InitCommandFormat=BIN",
                "InitCommands=56 61 72 2E 41 73 73 69 67 6E 20 51 42 41 54 5F 49 4E 49 54 3D 31");
            this.host.Run("LoadAndExecute", "TestName=blink", "BinFile=pass.prg");

            Assert.Equal(TestResult.Passed, this.host.Run("SendArbitraryCommand", "JTAG_ArbCommand=VAR QBAT_INIT"));
            Assert.Contains("[Test Results] VAR QBAT_INIT: QBAT_INIT = 1", this.host.Output);
            // The transmitted init command appears in the debug log only as asterisks.
            Assert.Contains("[Debug] [TX] *******", this.host.Output);
        }

        [Fact]
        public void SendArbitraryCommandRunsEachCommandAndLogsItsResponse()
        {
            this.host.Run("ConfigureAndInitialize");

            Assert.Equal(TestResult.Passed, this.host.Run("SendArbitraryCommand", "JTAG_ArbCommand=Data.Set 0x3000 %Long 5; PRINT \"hello\" ;"));
            // Data.Set returns no response text, so its log line ends right after the colon with a
            // newline.
            Assert.Contains("[Test Results] Data.Set 0x3000 %Long 5: " + Environment.NewLine, this.host.Output);
            Assert.Contains("[Test Results] PRINT \"hello\": hello", this.host.Output);
        }

        [Fact]
        public void AMissingT32ExeFailsWithTheSetupMessageAsFailureReason()
        {
            Assert.Equal(TestResult.Failed, this.host.Run("ConfigureAndInitialize", "T32_Exe=missing/T32marm64.exe"));
            Assert.Contains("[Test Results] Failure reason: The specified T32 launch exe (", this.host.Output);
            Assert.Contains("[Test Results] Detailed Test Result: Failed", this.host.Output);
        }

        [Fact]
        public void LoadAndExecuteWithoutATestNameIsNotRun()
        {
            this.host.Run("ConfigureAndInitialize");

            // An empty TestName yields Error, not Failed: the test is refused rather than run.
            Assert.Equal(TestResult.Error, this.host.Run("LoadAndExecute", "TestName=", "BinFile=pass.prg"));
            Assert.Contains("[Debug] Test name must be specified.", this.host.Output);
        }

        [Fact]
        public void APortLockedByAnotherRunningProcessIsPassedOver()
        {
            // sleep gives a live process ID. Writing it into 20010.lock makes port 20010 look
            // held, so configuration moves on to 20011.
            using (Process other = Process.Start("sleep", "30"))
            {
                File.WriteAllText("C:\\Temp\\QBAT\\20010.lock", other.Id.ToString());
                try
                {
                    Assert.Equal(TestResult.Passed, this.host.Run("ConfigureAndInitialize"));
                    Assert.Contains("[Test Results] T32 ID: T32_20011", this.host.Output);
                }
                finally
                {
                    // Cleanup sits in finally so a failed assertion cannot leave the lock file or
                    // the sleeping process blocking 20010 for later tests.
                    other.Kill();
                    File.Delete("C:\\Temp\\QBAT\\20010.lock");
                }
            }
        }
    }
}
