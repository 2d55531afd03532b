/*
 * Covers the USB_Serial path: a configure that fails on an inactive COM port, and
 * QSaharaServer.LoadELF, which runs an external download tool and returns its exit code and
 * standard output as a ProcessOutput.
 */
using QBAT.Utils.ProcessMgmt;
using QC.QTMInterface;
using System;
using System.IO;
using Xunit;

namespace QBAT.Tests
{
    public class USBTests
    {
        [Fact]
        public void ConfigureOnAPortThatIsNotActiveFailsNamingTheNormalisedPort()
        {
            // " com 99" is reported as COM99, so the setting is normalised to upper case with the
            // spaces removed before the port is checked.
            HostSession host = new HostSession("Identifier=dut1", "TestInterfaceType=USB_Serial", "COM_PORT= com 99");

            Assert.Equal(TestResult.Failed, host.Run("ConfigureAndInitialize"));
            Assert.Contains("[Test Results] Failure reason: The specified COM port (COM99) is not active.", host.Output);
        }

        [Fact]
        public void LoadELFRunsTheDownloadToolFoundOnThePath()
        {
            string stubs = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(new Uri(typeof(USBTests).Assembly.CodeBase).LocalPath), "../../../../stubs"));
            // Putting stubs first on PATH makes LoadELF find the tool there ahead of any installed
            // copy. The change lasts for the rest of the test process.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText("loader.elf", "ELF");

            ProcessOutput result = QSaharaServer.LoadELF(Path.GetFullPath("loader.elf"), "COM7");

            Assert.Equal(0, result.ExitCode);
            // The tool's output names the ELF file and the port it was given, confirming both
            // arguments reached it.
            Assert.Contains("loader.elf to port COM7", result.StandardOutput);
        }

        [Fact]
        public void LoadELFOfAMissingFileThrowsBeforeLookingForTheTool()
        {
            // missing.elf is never created, so LoadELF throws FileNotFoundException, and its
            // message starts with the phrase asserted next.
            FileNotFoundException e = Assert.Throws<FileNotFoundException>(() => QSaharaServer.LoadELF(Path.GetFullPath("missing.elf"), "COM7"));
            Assert.StartsWith("The specified ELF file", e.Message);
        }
    }
}
