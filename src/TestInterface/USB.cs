/*
 * Drives a target over a serial COM port. Configuration picks the port, either from the config or
 * from a WMI search, downloads the loader ELF through QSaharaServer, probes the loaded image for
 * its protocol version and keeps one connected USBProtocolBase instance. Test runs and arbitrary
 * commands share that communication object and need config to have been set by
 * ConfigureAndInitializeDevice first. When the connection is missing or a test throws, Recover
 * asks the operator to reset the target and reruns the whole configuration with the stored config.
 * Close clears config, so later runs of a named test return NotRun until the device is configured
 * again.
 */
using QBAT.TestInterface;
using QBAT.Utils.Env;
using QBAT.Utils.ProcessMgmt;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace QBAT.TestInterface
{
    public class USB : TestInterfaceBase<USB_Config, USB_Params, USB_Command>
    {
        private const int baud = 115200;
        private USB_Config config;  // During configuration, store the options for running tests
        /// <summary>
        /// Null until the first configuration succeeds; Recover closes its port and replaces it by
        /// calling ConfigureAndInitializeDevice again, and if that call throws, the old closed
        /// instance stays here.
        /// </summary>
        private USBProtocolBase communication;

        /// <summary>
        /// The order of steps matters: the port is settled before LoadELF normalizes and checks it,
        /// and the ELF must be loaded before EstablishProtocol can probe it. Exceptions from any
        /// step propagate and leave communication unchanged.
        /// </summary>
        protected override void ConfigureAndInitializeDevice(USB_Config config)
        {
            this.DebugLog("Configuring " + config.Identifier + " for testing over USB.");

            this.config = config;

            // A null, empty or whitespace port triggers auto-detection, which throws unless
            // exactly one matching device is found.
            this.config.COM_PORT = !string.IsNullOrWhiteSpace(config.COM_PORT) ? config.COM_PORT : AutoDetectComPort();
            this.LogTestResult("COM Port", this.config.COM_PORT);
            this.DebugLog("COM Port is " + this.config.COM_PORT);

            this.LogTestResult("ELF Path", this.config.ELF_File);
            this.DebugLog("ELF Path is " + this.config.ELF_File);
            // this.config and config are the same object, so LoadELF below receives the resolved
            // path; the path logged above is the unresolved one.
            this.config.ELF_File = this.ResolveRelativePath(config.ELF_File);

            // Download the loader ELF over EDL
            LoadELF(config);

            // Initialize the communications protocol
            this.communication = EstablishProtocol(config.COM_PORT);
            this.LogTestResult("Supported Tests", this.communication.GetSupportedTests());

            this.DebugLog("Configuration and initialization completed successfully!");
        }

        /// <summary>
        /// An empty test name returns Passed before any device check, so it passes even on an
        /// unconfigured device.
        /// </summary>
        protected override QBATTestResult LoadAndExecuteTest(USB_Params testParams)
        {
            this.DebugLog("Loading and Executing Test: " + testParams.TestName + " " + testParams.Arguments);

            if (string.IsNullOrWhiteSpace(testParams.TestName))
            {
                this.DebugLog("No test provided to run.");
                return QBATTestResult.Passed;
            }

            if (config == null)
            {
                this.DebugLog("Device needs to be configured first.");
                return QBATTestResult.NotRun;
            }

            // Recover blocks on an operator dialog and reruns the full configuration before the
            // test goes on. A cancelled recovery leaves the device without a connection.
            if (communication == null || !communication.IsConnected)
            {
                Recover();
                if (communication == null || !communication.IsConnected)
                {
                    this.DebugLog("The device needs to be reset and reinitialized.");
                    return QBATTestResult.NotRun;
                }
            }

            // Run the test
            if(!communication.GetSupportedTests().Any(supportedTest => supportedTest.ToUpper() == testParams.TestName.ToUpper()))
            {
                this.DebugLog(testParams.TestName + " is not supported for execution.");
                // Names are compared upper-cased, so a request for "abc" matches a supported
                // "ABC"; an unlisted name returns NotSupported without sending anything to the
                // device.
                return QBATTestResult.NotSupported;
            }

            try
            {
                return communication.RunTest(testParams.TestName, testParams.Arguments, testParams.USB_TimeoutMs);
            }
            catch (Exception ex)
            {
                this.DebugLog("A problem occurred while interacting with the device: " + ex.Message);
                // Recover may block on the operator dialog and may rerun configuration, and an
                // exception from that rerun leaves this catch block.
                Recover();
                this.DebugLog("This test will still fail because the device went down during the test.");
                return QBATTestResult.Failed;
            }
        }

        /// <summary>
        /// Unlike LoadAndExecuteTest, never attempts recovery: a missing or dropped connection
        /// returns NotRun. Passed only means the command was sent and a response was read; the
        /// response is logged but not checked.
        /// </summary>
        protected override QBATTestResult SendArbCommand(USB_Command cmd)
        {
            this.DebugLog("Running Arbitrary Command: " + cmd.USB_ArbCommand);

            if (string.IsNullOrWhiteSpace(cmd.USB_ArbCommand))
            {
                this.DebugLog("No command provided to execute");
                return QBATTestResult.NotRun;
            }

            if (config == null)
            {
                this.DebugLog("Device needs to be configured first.");
                return QBATTestResult.NotRun;
            }

            if (communication == null || !communication.IsConnected)
            {
                this.DebugLog("The device needs to be reset and reinitialized.");
                return QBATTestResult.NotRun;
            }

            // Send the command
            this.LogTestResult("Arb Command", cmd.USB_ArbCommand);
            communication.SendCommand(cmd.USB_ArbCommand);

            // Get the response to the command if applicable
            string response = communication.GetResponse(cmd.USB_ArbCmdTimeoutMs);
            this.LogTestResult("Response", response);

            return QBATTestResult.Passed;
        }

        /// <summary>
        /// Only config is cleared; communication keeps its closed instance, so LoadAndExecuteTest
        /// stops at the config check instead of reaching Recover.
        /// </summary>
        public override void Close()
        {
            string podName = config != null ? config.Identifier : "USB connection";
            this.DebugLog("Cleaning up resources for [" + podName + "]");
            config = null;
            if (communication != null)
            {
                communication.CloseSerialPort();
            }
            this.DebugLog("Clean up successful.");
        }

        private string AutoDetectComPort()
        {
            this.DebugLog("Auto-detecting a supported USB device...");

            // Plug and Play entities are matched on the display-name pattern in the query; the COM
            // port is taken from the parenthesised part of each name.
            using var searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%9008%(COM%)%'");
            var deviceNames = new List<string>();
            var comPorts = new List<string>();

            using var resultCollection = searcher.Get();
            foreach (var device in resultCollection)
            {
                string deviceName = device["Name"].ToString();
                deviceNames.Add(deviceName);
                // Example: a name ending in "(COM 12)" captures "COM 12", and removing the spaces
                // gives "COM12".
                Match comPortMatch = Regex.Match(deviceName, @".*\((COM.*)\).*");
                string comPort = comPortMatch.Groups[1].Value.Replace(" ", "");
                comPorts.Add(comPort);
                device.Dispose();
            }

            this.LogTestResult("Detected Devices", deviceNames.ToArray());
            this.LogTestResult("Detected COM Port", comPorts.ToArray());

            // Several matches throw instead of picking one; the names and ports are already logged
            // above so the operator can choose a COM_PORT.
            if (deviceNames.Count > 1)
            {
                throw new SetupException("There were multiple valid devices found.\n 1) Please set the COM Port in the configuration to select which device to use.\n 2) Use QMSCT to run multiple DUTs simultaneously.");
            }

            if (deviceNames.Count == 0)
            {
                throw new SetupException("Failed to auto-detect a supported device.\n 1) Check the target is connected over USB and is in Emergency Download (EDL) mode.\n 2) You can explicitly set the COM port of the target in the configuration parameters.");
            }

            return comPorts[0];
        }

        /// <summary>
        /// Rewrites config.COM_PORT in place, so EstablishProtocol and any later Recover use the
        /// normalized name.
        /// </summary>
        private void LoadELF(USB_Config config)
        {
            // Check for valid COM port that supports EDL
            config.COM_PORT = config.COM_PORT.Trim().Replace(" ", "").ToUpper();

            // #COM_PORT to COMX
            if (int.TryParse(config.COM_PORT, out _))
            {
                // Example: " com 7 " becomes "COM7" in the step above, and a bare "7" becomes
                // "COM7" here.
                config.COM_PORT = "COM" + config.COM_PORT;
            }

            // Make sure the specified COM port is active
            if (!SerialPort.GetPortNames().Contains(config.COM_PORT))
            {
                // The upper-cased name must exactly match one of the ports the system reports.
                throw new SetupException("The specified COM port (" + config.COM_PORT + ") is not active.\n 1) Check the target is connected over USB and is in Emergency Download (EDL) mode.\n 2) You can explicitly set the COM port of the target in the configuration parameters.");
            }

            this.DebugLog("Loading " + config.ELF_File + " onto the target...");

            // Execute the QSaharaServer command
            this.LogTestResult("QSaharaServer exe", QSaharaServer.GetQSaharaServerExe());
            ProcessOutput p = QSaharaServer.LoadELF(config.ELF_File, config.COM_PORT);

            Thread.Sleep(2500);  // Wait to ensure the output is complete
            this.Log("QSaharaServer", p.StandardOutput);
            this.Log("QSaharaServer", p.StandardError);
            this.LogTestResult("QSaharaServer Output", p.StandardOutput);
            this.LogTestResult("QSaharaServer Error", p.StandardError);
            this.LogTestResult("QSaharaServer Load Status", p.ExitCode.ToString());
            this.LogTestResult("ELF Download Time (s)", p.ExecutionTime.TotalSeconds.ToString());

            // Exit code 0 is a fresh load, and -1 is treated as an earlier load, after which setup
            // continues. Any other code aborts configuration before a protocol is established.
            switch (p.ExitCode)
            {
                case 0:
                    this.DebugLog("ELF loaded successfully!");
                    this.LogTestResult("ELF Previously Loaded", "false");
                    break;
                case -1:
                    this.DebugLog("WARNING: ELF loading timed out. It is likely to already be loaded.");
                    this.LogTestResult("ELF Previously Loaded", "true");
                    break;
                default:
                    throw new QBATTestException($"ELF failed to load. Exit code = {p.ExitCode}");
            }
        }

        /// <summary>
        /// A short-lived Protocol1 probe asks for the version with a 2 s response timeout, and its
        /// port is closed in every case before the chosen type opens a fresh connection. No reply
        /// or a timeout selects Protocol0, the exact reply &lt;resp version="1.0"/&gt; selects
        /// Protocol1, and any other reply falls back to Protocol1. Only TimeoutException is caught;
        /// other probe errors propagate once the finally block has run.
        /// </summary>
        private USBProtocolBase EstablishProtocol(string comPort)
        {
            Type identifiedVersion;
            Type attemptedProtocol = typeof(Protocol1);
            this.DebugLog("Checking loaded ELF version...");

            // Connect using the latest protocol
            // Request the protocol verison
            string protocolVersion = "";
            USBProtocolBase probingConn = (USBProtocolBase)Activator.CreateInstance(attemptedProtocol);
            // The probe only forwards log messages; test-result logs are wired on the final
            // instance alone.
            probingConn.OnLogMessage += (object src, ProtocolLogArgs args) => this.Log(args.LogType, args.Message);
            try
            {
                probingConn.OpenSerialPort(comPort);
                probingConn.ResetToIdle();
                probingConn.SendCommand("<get version=\"sw\"/>");
                protocolVersion = probingConn.GetResponse(2000);
            }
            catch (TimeoutException)
            {
                this.DebugLog("Timed out while trying to find version information.");
            }
            finally
            {
                probingConn.CloseSerialPort();
                // Runs on timeout as well, so an empty version gets logged.
                this.LogTestResult("ELF Version", protocolVersion);
            }

            // Dynamically load the protocol based on the version returned on the response
            if (string.IsNullOrWhiteSpace(protocolVersion))
            {
                identifiedVersion = typeof(Protocol0);
            }
            else if (protocolVersion == "<resp version=\"1.0\"/>")
            {
                identifiedVersion = typeof(Protocol1);
            }
            else
            {
                identifiedVersion = attemptedProtocol;
            }

            // Now, connect to the target and return a working protocol instance
            this.LogTestResult("Protocol used", identifiedVersion.Name);
            USBProtocolBase protocol = (USBProtocolBase)Activator.CreateInstance(identifiedVersion);
            protocol.OnLogMessage += (object src, ProtocolLogArgs args) => this.Log(args.LogType, args.Message);
            protocol.OnTestResultLog += (object src, ProtocolLogArgs args) => this.LogTestResult(args.Key, args.Message);
            protocol.OpenSerialPort(comPort);
            return protocol;
        }

        /// <summary>
        /// Blocks on a modal box shown on the default desktop. OK closes the current port, waits 5
        /// s, then reruns the full configuration, ELF download included, with the stored config;
        /// Cancel changes nothing. The success message is logged only if that configuration does
        /// not throw.
        /// </summary>
        private void Recover()
        {
            DialogResult rst = MessageBox.Show("Reset the target to Emergency Download Mode.", "Target Not Responding", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

            if (rst == DialogResult.OK)
            {
                this.DebugLog("Automatically attempting to recover and reconfigure this device for the next test...");

                if (communication != null)
                {
                    communication.CloseSerialPort();
                }

                Thread.Sleep(5000);
                ConfigureAndInitializeDevice(config);
                this.DebugLog("Auto-recovery succeeded!");
            }
        }
    }
}
