using Microsoft.Win32;
using QBAT.Utils.Env;
using QBAT.Utils.MessageBoxes;
using QBAT.Utils.ProcessMgmt;
using QBAT.Utils.Text;
using QBAT.Utils.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace QBAT.TestInterface
{
    /// <summary>
    /// A test interface used to control the testing state machine on Q6 Test Targets using Lauterbach Hardware/Software
    /// </summary>
    internal class T32_Lauterbach : TestInterfaceBase<T32_Config, T32_Params, T32_Command>
    {
        #region Fields

        private const string QBAT_TEMP_FOLDER = "C:\\Temp\\QBAT\\";
        private const int STARTING_PORT = 20010;
        private const int MAX_PORT = 20100;

        private const string RESULT_FAIL = "00000000";
        private const string RESULT_PASS = "00000001";
        private const string RESULT_COMPLETE = "00000002";
        private const string RESULT_MULTI_TEST_HALT = "00000003";
        private const string RESULT_MULTI_TEST_HALT_GETC_WITH_CONFIRM = "00000005";
        private const string RESULT_MULTI_TEST_HALT_GETC_WITHOUT_CONFIRM = "00000006";
        private const string RESULT_UART_LOOP = "00000007";

        private const string QBAT_WAIT_BKPT_INST = "0";
        private const string QBAT_WAIT_BREAK_SET = "1";

        private T32_Config configuration;
        // The launch settings of the running Trace32. configuration is the caller's own object, so
        // it already holds any new values.
        private (int InstanceID, int Port, string Node, int NumPods, PodType PodType, string T32_Exe, int PacketLen) launched;
        private Process t32Exe;
        private T32API api;
        private NamedPipeServer pipe;
        private bool initHasBeenRun;
        private StringBuilder terminalLog = new StringBuilder();

        #endregion

        #region Abstract Method Implementations

        /// <summary>
        /// Launches Trace32 and attaches the Trace32 API using the specified configuration
        /// </summary>
        /// <param name="config">The T32 configuration</param>
        protected override void ConfigureAndInitializeDevice(T32_Config config)
        {
            // Any change to a field that shapes the launch closes the running Trace32 before the
            // new configuration is stored.
            if (this.configuration != null &&
                (this.launched.InstanceID != config.InstanceID ||
                 this.launched.Port != config.Port ||
                 this.launched.Node != config.Node || 
                 this.launched.NumPods != config.NumPods || 
                 this.launched.PodType != config.PodType ||
                 this.launched.T32_Exe != config.T32_Exe ||
                 this.launched.PacketLen != config.PacketLen))
            {
                Close();
            }
            
            UpdateConfiguration(config);

            LaunchT32();
            AttachAPI();

            this.DebugLog("Validating API init...");
            // These two PRINT queries confirm the API answers and record the pod and dongle
            // serials.
            string cmd = "PRINT IFCONFIG.DEVICENAME()";
            string resp;
            Trace32Command(cmd, out resp);
            this.LogTestResult(cmd, "POD SN " + resp);

            this.DebugLog("Validating API init...");
            cmd = "PRINT VERSION.SERIAL.CABLE()";
            Trace32Command(cmd, out resp);
            this.LogTestResult(cmd, "DONGLE SN " + resp);

            // An empty cable serial is taken as no JTAG connection: Trace32 is closed and setup
            // fails.
            if (string.IsNullOrWhiteSpace(resp))
            {
                Close();
                throw new SetupException($"Failed to connect to Trace32 on port {config.InstanceID}. Check that JTAG is connected properly.");
            }
        }
        
        /// <summary>
        /// Execute a Q6 Unit Test with the specified parameters
        /// </summary>
        /// <param name="testParams">Test parameters</param>
        /// <returns>Test result</returns>
        protected override QBATTestResult LoadAndExecuteTest(T32_Params testParams)
        {
            // Allow for the test name in the filepath to be used as a param
            if (testParams.BinFile.Contains("{TestName}"))
            {
                testParams.BinFile = testParams.BinFile.Replace("{TestName}", testParams.TestName);
            }
            if (this.configuration == null)
            {
                this.DebugLog("Device needs to be configured first.");
                return QBATTestResult.NotRun;
            }
            if (string.IsNullOrWhiteSpace(testParams.TestName))
            {
                this.DebugLog("Test name must be specified.");
                return QBATTestResult.NotRun;
            }
            if (string.IsNullOrWhiteSpace(testParams.BinFile))
            {
                this.DebugLog("A test binary needs to be specified.");
                return QBATTestResult.NotRun;
            }
            testParams.BinFile = this.ResolveRelativePath(testParams.BinFile);
            if (!File.Exists(testParams.BinFile))
            {
                this.DebugLog("The specified binary does not exist: " + testParams.BinFile);
                return QBATTestResult.NotRun;
            }

            // terminalLog holds one test's output; it is cleared here and written out in finally
            // even when an exception escapes.
            this.terminalLog.Clear();

            QBATTestResult result = QBATTestResult.Failed;
            try
            {
                // && binds tighter than ||, so this is (ONCE and init not yet run) or BOTH or PRE.
                // PRE and BOTH rerun init before every test. ONCE runs it only while
                // initHasBeenRun is false, which a test exception, a timeout or Trace32 exiting
                // resets.
                if (testParams.SystemSetup == SystemSetup.ONCE && !initHasBeenRun ||
                    (testParams.SystemSetup == SystemSetup.BOTH ||
                     testParams.SystemSetup == SystemSetup.PRE))
                {
                    RunInitSequence();
                }
                // LOAD, LOAD_DEBUG_RESULTS and LOAD_RESET load with source display; LOAD_RUN and
                // LOAD_RUN_RESULTS load without it. Any other SequenceControl skips loading, running and
                // collecting, leaving the result Failed.
                if (testParams.SequenceControl == SequenceControl.LOAD ||
                    testParams.SequenceControl == SequenceControl.LOAD_RUN ||
                    testParams.SequenceControl == SequenceControl.LOAD_RESET ||
                    testParams.SequenceControl == SequenceControl.LOAD_RUN_RESULTS ||
                    testParams.SequenceControl == SequenceControl.LOAD_DEBUG_RESULTS)
                {
                    bool dispSrcCode =  testParams.SequenceControl == SequenceControl.LOAD ||
                                        testParams.SequenceControl == SequenceControl.LOAD_DEBUG_RESULTS ||
                                        testParams.SequenceControl == SequenceControl.LOAD_RESET;
                    LoadTest(testParams, dispSrcCode);
                }
                // LOAD_DEBUG_RESULTS goes on to CollectResults after this, which replaces the
                // Passed returned here.
                if (testParams.SequenceControl == SequenceControl.LOAD ||
                    testParams.SequenceControl == SequenceControl.LOAD_DEBUG_RESULTS)
                {
                    result = SetBreakpointAndRunToMain(testParams);
                }
                if (testParams.SequenceControl == SequenceControl.LOAD_RUN ||
                    testParams.SequenceControl == SequenceControl.LOAD_RUN_RESULTS)
                {
                    RunTest(testParams);
                }
                // LOAD_RUN reports Passed once execution has started, without reading pass/fail
                // memory; LOAD_RESET reports Passed after loading only.
                if (testParams.SequenceControl == SequenceControl.LOAD_RUN ||
                    testParams.SequenceControl == SequenceControl.LOAD_RESET)
                {
                    result = QBATTestResult.Passed;
                }
                if (testParams.SequenceControl == SequenceControl.LOAD_RUN_RESULTS ||
                    testParams.SequenceControl == SequenceControl.LOAD_DEBUG_RESULTS)
                {
                    result = CollectResults(testParams.JTAG_TimeoutMs);
                }
                if (testParams.SystemSetup == SystemSetup.BOTH ||
                    testParams.SystemSetup == SystemSetup.POST)
                {
                    RunInitSequence();
                }
            }
            catch (QBATTestException)
            {
                QBATMessageBox.ShowMessage("The Target is down or Trace 32 has failed. Please reset the target and then click ok.", MessageBoxIcon.Warning);

                // Power must have been cycled or T32 is FUBAR. Rerunning the init sequence will fix the problem in either case.
                this.initHasBeenRun = false;
                throw;
            }
            // Other exceptions are not caught here, but the terminal logs are still logged on an error
            finally
            {
                // configuration is non-null here because of the early return above.
                this.LogTestResult(configuration.ID() + " Terminal Logs", terminalLog.ToString());
            }

            return result;
        }

        /// <summary>
        /// Send a command to the target
        /// </summary>
        /// <param name="cmd">Command parameter</param>
        /// <returns>Test result with response</returns>
        protected override QBATTestResult SendArbCommand(T32_Command cmd)
        {
            if (this.configuration == null)
            {
                this.DebugLog("Device needs to be configured first.");
                return QBATTestResult.NotRun;
            }

            // The Arb Command needs to be split by semi-colons and run as individual commands
            string[] commands = cmd.JTAG_ArbCommand.Split(';');
            // "SYStem.Up; RESET ;" runs "SYStem.Up" then "RESET"; blank pieces are dropped.
            string[] trimmedCommands = commands.Where(s => !String.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();

            bool cmdSuccess = true;
            foreach (string subCmd in trimmedCommands)
            {
                // Check for stop/abort 
                if (Env.QTMInfo.CheckForAnyStopAbortMsg || !cmdSuccess)
                    break;

                string resp;

                this.DebugLog("[COMMAND]" + subCmd);
                cmdSuccess &= Trace32Command(subCmd, out resp);
                this.LogTestResult(subCmd, resp);

                // Compared case-insensitively after trimming; the terminal is set up again after a
                // reset.
                if (subCmd.ToUpper() == "RESET")
                {
                    StartTerminal();
                }
            }

            if (!cmdSuccess)
            {
                return QBATTestResult.Failed;
            }
            return QBATTestResult.Passed;
        }

        /// <summary>
        /// Close the Trace32 process and cleanup all outstanding resources
        /// </summary>
        public override void Close()
        {
            // If execution is still running, kill it
            if (t32Exe != null && !t32Exe.HasExited)
            {
                string port = (configuration != null) ? configuration.Port.ToString() : "unknown";

                this.DebugLog("Closing Trace32 application connected to port " + port);

                // Try to gracefully close the program
                bool closeMessageSent = t32Exe.CloseMainWindow();
                // CloseMainWindow returns false when no close message could be sent, and the
                // process is then killed and waited for. After a sent close, waits up to 10 s.
                // t32Exe is cleared by the Exited handler, which has run once the wait is over.
                if (!closeMessageSent)
                {
                    t32Exe.Kill();
                    t32Exe?.WaitForExit();
                }
                else
                {
                    t32Exe.WaitForExit(10 * 1000);
                }
            }

            // Close the pipe
            if (pipe != null)
            {
                pipe.StopListening();
            }
        }

        #endregion

        #region Private Implementation

        #region T32 Config/Init

        /// <summary>
        /// Update and verify the configuration values necessary to launch the Trace32 application. Also stores the configuration locally.
        /// If any changes to the configuration were made after the last launch, Trace32 will be closed and needs to be relaunched.
        /// </summary>
        /// <exception cref="Exception">If any of the specified Trace32 configuration values are invalid</exception>
        private void UpdateConfiguration(T32_Config config)
        {
            this.DebugLog("Validating T32 configuration...");

            // Make sure that the Temp folder is created
            Directory.CreateDirectory(QBAT_TEMP_FOLDER);

            // Make sure that the specified T32 launch executable exists. Throw exception if not.
            config.T32_Exe = this.ResolveRelativePath(config.T32_Exe);
            if (!File.Exists(config.T32_Exe))
            {
                throw new SetupException("The specified T32 launch exe (" + config.T32_Exe + ") does not exist.");
            }

            // Check that the Init commands aren't empty
            if (string.IsNullOrWhiteSpace(config.InitCommands))
            {
                throw new SetupException("Init commands must be specified.");
            }

            // Check that the Core ID is between 1 and 16 - This is for up to 16 core debugging supported
            if (config.CoreID < 1 || config.CoreID > 16)
            {
                throw new SetupException($"The specified Core ID ({config.CoreID}) is invalid. Must be between 1 and 16. (Up to 16 core debug supported. 1 = Default)");
            }

            // Check that the Instance ID is between 0 and 7 - This is for up to 8 pods to be supported by PodBus
            if (config.InstanceID < 0 || config.InstanceID > 7)
            {
                throw new SetupException($"The specified Instance ID ({config.InstanceID}) is invalid. Must be between 0 and 7. (Up to 8 devices supported in podbus chain)");
            }

            // Check that the shared memory address ia valid
            if(!config.SHARED_MEM_ADDR.StartsWith("0x"))
            {
                throw new SetupException($"The specified shared memory address ( {config.SHARED_MEM_ADDR} ) is not a hex value beginning with \"0x\"");
            }

            // Check that the shared memory size ia valid
            if (!config.SHARED_MEM_SIZE.StartsWith("0x"))
            {
                throw new SetupException($"The specified shared memory size ( {config.SHARED_MEM_SIZE} ) is not a hex value beginning with \"0x\"");
            }

            // Check that the pass/fail memory address ia valid
            if (!config.PASS_FAIL_ADDR.StartsWith("0x"))
            {
                throw new SetupException($"The specified pass/fail memory address ( {config.PASS_FAIL_ADDR} ) is not a hex value beginning with \"0x\"");
            }

            // Check that the pass/fail memory size ia valid
            if (!config.PASS_FAIL_SIZE.StartsWith("0x"))
            {
                throw new SetupException($"The specified pass/fail memory size ( {config.PASS_FAIL_SIZE} ) is not a hex value beginning with \"0x\"");
            }
            
            // Check that the instruction size ia valid
            if (!config.INSTRUCTION_SIZE.StartsWith("0x"))
            {
                throw new SetupException($"The specified instruction size ( {config.INSTRUCTION_SIZE} ) is not a hex value beginning with \"0x\"");
            }

            // Verify that the specified working directory exists and fix the relative path
            config.WorkingDirectory = this.ResolveRelativePath(config.WorkingDirectory);
            if (!Directory.Exists(config.WorkingDirectory))
            {
                throw new SetupException("The specified working directory ( " + config.WorkingDirectory + " ) does not exist.");
            }

            // Log the changes in the configuration
            this.DebugLog("Saving updated T32 configuration...");
            this.LogTestResult("T32 exe", config.T32_Exe);
            this.LogTestResult("T32 working directory", config.WorkingDirectory);
            this.LogTestResult("T32 Pod Type", config.PodType.ToString());
            this.LogTestResult("T32 Node", config.Node);
            this.LogTestResult("T32 Packet Length", config.PacketLen.ToString());
            this.LogTestResult("T32 Core ID", config.CoreID.ToString());
            this.LogTestResult("T32 Instance ID", config.InstanceID.ToString());
            this.LogTestResult("Shared Memory Address", config.SHARED_MEM_ADDR);
            this.LogTestResult("Shared Memory Size", config.SHARED_MEM_SIZE);
            this.LogTestResult("Pass/Fail Memory Address", config.PASS_FAIL_ADDR);
            this.LogTestResult("Pass/Fail Memory Size", config.PASS_FAIL_SIZE);
            this.LogTestResult("Instruction Size", config.INSTRUCTION_SIZE);

            // Set the configuration locally
            this.configuration = config;
        }

        private void RunInitSequence()
        {
            if (this.configuration == null)
            {
                throw new SetupException("Device needs to be configured first.");
            }

            this.DebugLog("Running init sequence...");

            string[] init_cmds = ParseInitSequence();

            bool cmdSuccess = true;

            string resp = "";

            // If MODE.HLL or cd fails, the loop breaks before the first init command and the
            // sequence throws.
            cmdSuccess &= Trace32Command("MODE.HLL", out resp);
            cmdSuccess &= Trace32Command("cd " + configuration.WorkingDirectory, out resp);

            //First run all the init commands           
            foreach (string cmd in init_cmds)
            {
                // Check for stop/abort or a failure
                if (Env.QTMInfo.CheckForAnyStopAbortMsg || !cmdSuccess)
                    break;

                string cmdLogString;
                // Only TEXT and TEXT_FILE commands are logged as written; BIN formats log a mask.
                // logToWindow false keeps Trace32Command from logging the raw command.
                if (configuration.InitCommandFormat == InitCommandFormat.TEXT || configuration.InitCommandFormat == InitCommandFormat.TEXT_FILE)
                    cmdLogString = cmd;
                else
                    cmdLogString = "*******";

                this.DebugLog("[TX] " + cmdLogString);
                cmdSuccess &= Trace32Command(cmd, out resp, false);

                if (!cmdSuccess)
                {
                    break;
                }
            }

            // Set that we have successfully run the init sequence pre/post test
            this.initHasBeenRun = cmdSuccess;

            if (!cmdSuccess)
            {
                throw new QBATTestException("One of the init commands failed. Last response = " + resp);
            }
        }

        private string[] ParseInitSequence()
        {
            // Check if device needs to be properly configured
            if (this.configuration == null)
            {
                throw new SetupException("Device needs to be configured first.");
            }

            // TEXT_FILE and BIN_FILE treat InitCommands as a path, resolved like other relative
            // paths.
            string termTrimmedInitCommands = (configuration.InitCommandFormat == InitCommandFormat.TEXT_FILE || configuration.InitCommandFormat == InitCommandFormat.BIN_FILE) ? 
                File.ReadAllText(this.ResolveRelativePath(configuration.InitCommands)) : 
                configuration.InitCommands;
            // BIN and BIN_FILE content is hex text turned into commands by FromHex before
            // splitting.
            if (configuration.InitCommandFormat == InitCommandFormat.BIN || configuration.InitCommandFormat == InitCommandFormat.BIN_FILE)
            {
                termTrimmedInitCommands = termTrimmedInitCommands.FromHex();
            }
            // "\n" is replaced before Environment.NewLine, so "A\r\nB" becomes "A\r;B". The
            // leftover "\r" is removed by the Trim below, giving "A" and "B". Semicolons and line
            // breaks both separate commands, and blank entries are dropped.
            termTrimmedInitCommands = termTrimmedInitCommands.Replace("\t", "").Replace("\n", ";")
                                                             .Replace(Environment.NewLine, ";");

            string[] commands = termTrimmedInitCommands.Split(';');
            return commands.Where(s => !String.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();
        }

        #endregion

        #region Test Loading

        /// <summary>
        /// Load the specified test onto the target
        /// </summary>
        /// <param name="testParams">The test parameters to load</param>
        private void LoadTest(T32_Params testParams, bool dispSrcCode)
        {
            // Track the success and log the result
            bool cmdSuccess = true;
            
            string resp = "";

            // Load the executable onto the target
            this.DebugLog("Loading the binary file onto the target...");
            this.LogTestResult("Bin file", testParams.BinFile);
            cmdSuccess &= Trace32Command("cd " + configuration.WorkingDirectory, out resp);
            cmdSuccess &= Trace32Command("D.LOAD.ELF \"" + testParams.BinFile + "\"", out resp);
            if (!String.IsNullOrWhiteSpace(resp))
            {
                this.DebugLog(resp);
            }

            // Load the test arguments onto the target
           this.DebugLog("Setting test arguments...");
            testParams.Arguments = testParams.Arguments.Trim();
            this.LogTestResult("Arguments", testParams.Arguments);
            WriteSharedMemory(configuration.SHARED_MEM_ADDR, configuration.SHARED_MEM_SIZE, testParams.Arguments);

            StartTerminal();

            if (dispSrcCode)
            {
                this.DebugLog("Showing the source code in Trace32...");
                cmdSuccess &= Trace32Command("Y.SPATH.SetRecurseDir \"" + configuration.WorkingDirectory + "\"", out resp);
                cmdSuccess &= Trace32Command("WINPOS 90. 0. 83. 25. 13. 1. DEBUG", out resp);
                cmdSuccess &= Trace32Command("D.LIST", out resp);
            }

            if (!cmdSuccess)
            {
                throw new QBATTestException("Failed to load the binary on the target.");
            }
        }

        #endregion

        #region Test Execution

        /// <summary>
        /// Run the loaded test to the main() breakpoint
        /// </summary>
        /// <param name="testParams">The test parameters that were loaded</param>
        /// <returns>Passed if main() was reached</returns>
        /// <exception cref="QBATTestException">Failed to set the breakpoint and run to main</exception>
        private QBATTestResult SetBreakpointAndRunToMain(T32_Params testParams)
        {
            string resp = "";

            this.DebugLog("Running to main()");
            // Under the break_set strategy an on-chip breakpoint on qbat_wait is added after the
            // go command.
            bool cmdSuccess = Trace32Command("g $Super$$main", out resp);

            if (!cmdSuccess)
            {
                throw new QBATTestException("Failed to set the breakpoint and run to main.");
            }
            else if (GetWaitStrategy() == QBAT_WAIT_BREAK_SET)
            {
                cmdSuccess &= Trace32Command("b.s qbat_wait /onchip", out resp);
            }

            return QBATTestResult.Passed;
        }

        /// <summary>
        /// Run the test that has been loaded onto the target
        /// </summary>
        /// <param name="testParams">The test parameters that were loaded</param>
        private void RunTest(T32_Params testParams)
        {
            string resp = "";
            bool cmdSuccess = true;

            // Delete breakpoints
            cmdSuccess &= Trace32Command("b.d /ALL", out resp);
            if(!cmdSuccess)
            {
                throw new QBATTestException("Failed to delete breakpoints.");
            }
            else if (GetWaitStrategy() == QBAT_WAIT_BREAK_SET)
            {
                cmdSuccess &= Trace32Command("b.s qbat_wait /onchip", out resp);
            }
            
            // fire and forget
            this.DebugLog("Starting test execution...");
            // Go does not wait for the test to finish; CollectResults polls for the outcome.
            int retVal = api.Go();
            if (retVal != 0)
            {
                throw new QBATTestException("Failed to begin running the test.");
            }

            this.DebugLog("Test execution started.");
        }

        /// <summary>
        /// Collect results from the test
        /// </summary>
        /// <returns>The QBAT test result</returns>
        private QBATTestResult CollectResults(int timeoutMs)
        {
            // Failed is the default: a stop/abort, state 0 or 1 without a pass code, and a timeout
            // all return it.
            QBATTestResult result = QBATTestResult.Failed;

            // if Trace32 has exited OR is unresponsive then this an inconclusive run
            if (t32Exe == null || t32Exe.HasExited || api.Ping() != 0)
            {
                // Inconclusive, not Failed, when Trace32 is gone or unresponsive, before any
                // target memory is read.
                return QBATTestResult.Inconclusive;
            }

            // With timeoutMs 5000 the loop makes about 20 polls of 250 ms. A negative value, or
            // reaching a Trace32 breakpoint, lifts the limit for the rest of this call.
            TimeSpan timeoutPeriod = new TimeSpan(0, 0, 0, 0, timeoutMs);
            TimeSpan executionTime = new TimeSpan(0, 0, 0);
            DateTime startTime = DateTime.Now;

            // Every 250ms check both the pass/fail bit and if the timeout has been reached
            // Timeouts can be disabled with infinite timeout ( timeoutMs < 0 )
            // The timeout is to prevent a QBAT loop indefinetely ( eliminate/instruction has prevented user kill )
            bool infiniteTimeout = timeoutMs < 0;

            int retVal = 0;
            // Starts at 3 so the loop is entered; only GetState changes it afterwards. 0 and 1 end
            // the loop, 2 is the only state in which codes are read, and any other value just
            // waits for the next poll.
            int state = 3;

            while (state != 0 && state != 1 &&
                   !Env.QTMInfo.CheckForAnyStopAbortMsg &&
                   (infiniteTimeout || executionTime < timeoutPeriod))
            {
                // AtBreakpoint is false when the stack shows the test's own wait routines, so
                // codes are read and answered only while the test itself is waiting for the host.
                bool atBreakpoint = AtBreakpoint();
                if (state == 2 && !atBreakpoint)
                {
                    string ResultCode = ReadPassFailMemory(configuration.PASS_FAIL_ADDR, configuration.PASS_FAIL_SIZE);
                    string MessageString = ReadSharedMemory(configuration.SHARED_MEM_ADDR, configuration.SHARED_MEM_SIZE);
                    string Reply = "";

                    if (ResultCode == RESULT_PASS)
                    {
                        result = QBATTestResult.Passed;
                        break;
                    }
                    else if (ResultCode == RESULT_FAIL)
                    {
                        result = QBATTestResult.Failed;
                        break;
                    }
                    else if (ResultCode == RESULT_MULTI_TEST_HALT)
                    {
                        DialogResult dr = QBATMessageBox.AskYesNoQuestion(MessageString);
                        Reply = (dr == DialogResult.Yes) ? "RESP_P_F 1" : "RESP_P_F 0";
                    }
                    else if (ResultCode == RESULT_MULTI_TEST_HALT_GETC_WITH_CONFIRM)
                    {
                        QBATMultiBox QBMultiBoxWithConfirm = new QBATMultiBox("QBAT Message", MessageString, QBATMultiBox.Mode.GET_CHAR, true);
                        QBMultiBoxWithConfirm.ShowDialog();
                        char RespChar = QBMultiBoxWithConfirm.GetLastChar();
                        Reply = "RESP_GETC " + RespChar;
                    }
                    else if (ResultCode == RESULT_MULTI_TEST_HALT_GETC_WITHOUT_CONFIRM)
                    {
                        QBATMultiBox QBMultiBoxWithoutConfirm = new QBATMultiBox("QBAT Message", MessageString, QBATMultiBox.Mode.GET_CHAR, false);
                        QBMultiBoxWithoutConfirm.ShowDialog();
                        char RespChar = QBMultiBoxWithoutConfirm.GetLastChar(); 
                        Reply = "RESP_GETC " + RespChar;
                    }
                    else if (ResultCode == RESULT_UART_LOOP)
                    {
                        // This branch leaves Reply empty, so the write below zeroes the whole
                        // shared region.
                        UARTDeviceManagement LoopBack = new UARTDeviceManagement(this.Env);
                        LoopBack.UARTLoopTest();
                    }
                    else
                    {
                        throw new QBATTestException("Unexpected result read from the target: " + ResultCode);
                    }

                    // The reply overwrites the prompt text the target left in the same region, and
                    // WriteSharedMemory reads it back to confirm.
                    WriteSharedMemory(configuration.SHARED_MEM_ADDR, configuration.SHARED_MEM_SIZE, Reply);

                    // Under the bkpt_inst strategy the target stopped on an instruction inside the
                    // test; moving the PC one instruction ahead lets Go resume after it rather
                    // than on it.
                    if (GetWaitStrategy() == QBAT_WAIT_BKPT_INST)
                    {
                        IncrementProgramCounter(configuration.INSTRUCTION_SIZE);
                    }
                    // retVal accumulates, so a nonzero Go is reported by the GetState check below.
                    retVal += api.Go();
                }
                else if (state == 2 && atBreakpoint)
                {
                    // When the target is at a breakpoint set by Trace32 (main) the Bkpt instruction
                    // inserted into the test was not executed, so the timeout is disabled.
                    // Unfortunately, we still have to keep reading the passfail regardless because the 
                    // code doesn't break at passfail before we have already read the pass. 
                    // We have to read the breakpoint first and break if was already at breakpoint.
                    infiniteTimeout = true;
                }
            
                // Calculate how much time has elapsed in QBAT
                Thread.Sleep(250);
                executionTime = DateTime.Now - startTime;

                retVal += api.GetState(ref state);
                if (retVal != 0)
                {
                    throw new QBATTestException("Failed to continue test execution.");
                }
            }

            // If the test timed out, force it to stop; otherwise clear the pass/fail memory
            if (!infiniteTimeout && executionTime > timeoutPeriod)
            {
                // After a timeout pass/fail memory is left as is, and initHasBeenRun is cleared so
                // a ONCE test reruns init.
                string timeoutError = String.Format("Test execution has timed out. Timeout = {0}ms, Runtime = {1}ms", timeoutPeriod.TotalMilliseconds, executionTime.TotalMilliseconds);
                this.DebugLog(timeoutError);

                // Stop execution
                api.Stop();

                // Since we timed out, assume that we are stuck in a bad state
                this.initHasBeenRun = false;
            }
            else
            {
                ClearPassFailMemory(configuration.PASS_FAIL_ADDR);
            }

            // Return the result
            return result;
        }

        #endregion

        #region Launcher Methods

        /// <summary>
        /// Launches Trace32 and logging configuration
        /// </summary>
        /// <exception cref="Exception">If unable to find JTAG pod or other initialization failure</exception>
        private void LaunchT32()
        {
            // Hung or orphaned Trace32 processes are cleared before a new instance is started.
            CleanupOldT32Processes();

            // OPEN A NEW PROCESS
            if (this.t32Exe == null)
            {
                this.DebugLog($"Launching Trace32 application...");

                // Lock the port if it isn't already locked
                ResourceLock portLock = GetNextAvailablePort();

                // Lock the Lauterbach POD if it isn't already locked;
                ResourceLock podLock = GetNextAvailableDebugPod();
                if (podLock == null)
                {
                    this.DebugLog("Pod not locked.");
                }

                // Show the T32 ID
                this.DebugLog("T32 ID: " + configuration.ID());
                this.LogTestResult("T32 ID", configuration.ID());

                // Write the temporary T32 file with all the configuration
                string configFile = QBAT_TEMP_FOLDER + configuration.ID() + ".t32";
                string configFileContents = configuration.ToT32FileString();
                File.WriteAllText(configFile, configFileContents);
                this.DebugLog("Trace 32 Config File Contents: ");
                this.DebugLog(configFileContents);
                this.LogTestResult("T32 Config File", configFile);

                // Launch the exe with the specified config
                this.DebugLog($"Launching Trace32 Application with generated config file ({configFile})...");
                // Trace32 reads its settings from the generated file passed with -c, one file per
                // configuration ID in the QBAT temp folder.
                this.t32Exe = Process.Start(this.configuration.T32_Exe, $"-c {configFile}");
                this.launched = (configuration.InstanceID, configuration.Port, configuration.Node, configuration.NumPods, configuration.PodType, configuration.T32_Exe, configuration.PacketLen);

                // Clean up whenever the process closes
                t32Exe.Exited += (object sender, EventArgs e) =>
                {
                    this.DebugLog("Trace 32 application has exited.");
                    this.initHasBeenRun = false;
                    if (this.api != null)
                    {
                        this.api.Exit();
                    }
                    if (portLock != null)
                    {
                        portLock.Unlock();
                    }
                    if (podLock != null)
                    {
                        podLock.Unlock();
                    }
                    if (this.pipe != null)
                    {
                        this.pipe.StopListening();
                    }
                    t32Exe = null;
                };
                // Exited is raised only once EnableRaisingEvents is true.
                t32Exe.EnableRaisingEvents = true;

                this.DebugLog("Waiting for Trace32 GUI to get to idle state...");
                // Waits up to 60 s for the GUI to go idle; a process that exited meanwhile counts
                // as a failed launch.
                t32Exe.WaitForInputIdle(60000);

                // Check if not responding
                //  e.g. trying to launch t32marm64.exe instead of t32marm.exe
                if (t32Exe.HasExited)
                {
                    throw new SetupException("Was unable to launch Trace32 application. Check your Trace 32 hardware is connected and that the T32 application is properly installed.");
                }
            }
        }

        /// <summary>
        /// Lock the a port to be used by trace32
        /// </summary>
        private ResourceLock GetNextAvailablePort()
        {
            // Cleanup old lock files
            this.DebugLog("Cleaning up old lock files in directory " + QBAT_TEMP_FOLDER);
            ResourceLock.CleanupAllLockFiles(QBAT_TEMP_FOLDER);

            // If the configured port is within range, try to lock that port and return the lock
            this.DebugLog("Checking if the requested port " + configuration.Port + " is valid and available...");
            // The requested port is used only if it lies in 20010–20100 and no other process holds
            // its lock file; otherwise the search starts at 20010.
            if (configuration.Port >= STARTING_PORT && configuration.Port <= MAX_PORT)
            {
                if (!ResourceLock.IsLockedByAnotherProcess(QBAT_TEMP_FOLDER, configuration.Port.ToString()))
                {
                    this.DebugLog("Locking requested port...");
                    this.LogTestResult("T32 port", configuration.Port.ToString());
                    return new ResourceLock(QBAT_TEMP_FOLDER, configuration.Port.ToString());
                }
            }

            // Otherwise default back to searching for a range of open ports
            this.DebugLog("Searching for an open valid port...");
            int index;
            for (index = STARTING_PORT; ResourceLock.IsLockedByAnotherProcess(QBAT_TEMP_FOLDER, index.ToString()); ++index)
            {
                if (index > MAX_PORT)
                {
                    throw new SetupException("There are no ports available to connect to Trace32 application. Try rebooting the PC or reinstalling Trace 32.");
                }
            }

            // Set the configured port
            configuration.Port = index;

            this.LogTestResult("T32 port", index.ToString());
            return new ResourceLock(QBAT_TEMP_FOLDER, index.ToString());
        }

        private ResourceLock GetNextAvailableDebugPod()
        {
            // Cleanup old lock files
            this.DebugLog("Cleaning up old lock files in directory " + QBAT_TEMP_FOLDER);
            ResourceLock.CleanupAllLockFiles(QBAT_TEMP_FOLDER);

            var devNameLoc = USBDeviceManagement.GetUSBDeviceLocations("Lauterbach");
            // NumPods is rewritten with the number of Lauterbach USB devices found, whether or not
            // one is free.
            this.configuration.NumPods = devNameLoc.Count();

            this.DebugLog("Found " + devNameLoc.Count().ToString() + " Lauterbach Pods");
            // The first location not locked by another process is taken. With none free this
            // returns null and the launch goes on without a pod lock.
            foreach (var element in devNameLoc)
            {
                this.DebugLog("Checking if pod at location " + element + " is available...");

                if (!ResourceLock.IsLockedByAnotherProcess(QBAT_TEMP_FOLDER, element))
                {
                    this.DebugLog("Locking location " + element + "...");

                    // Get the pod name for the specified location
                    var usbPod = new USBDevice(element);
                    try
                    {
                        // 16 = MFG; 17 = DEVICE ID
                        configuration.Node = usbPod.GetStringDescriptor(17);

                        var hasLettersOrDigits = Regex.IsMatch(configuration.Node, @"[a-zA-Z0-9_]+");
                        if ((configuration.Node.Length <= 1) || !hasLettersOrDigits)
                        {
                            this.DebugLog("ERROR TRACE32 SETUP FAILED: One or more Lauterbach Debug Pods has no name. To name pods do the following:");
                            this.DebugLog("1) Close all instances of Trace32");
                            this.DebugLog("2) Turn off/unplug Lauterbach Debug Pods until only one is connected");
                            this.DebugLog("3) Start Trace32");
                            this.DebugLog("4) Type the command `IFCONFIG` into the command prompt and hit `Enter`");
                            this.DebugLog("5) In the box labeled 'device name' type the serial number located on the back of your Lauterbach Debug Pod and click `Save to device`");
                            this.DebugLog("Repeat until all Lauterbach Debug Pods have names");
                            throw new SetupException("ERROR TRACE32 SETUP FAILED");
                        }

                        var hasUpperLetterAndDigits = Regex.IsMatch(configuration.Node, @"[A-Z][0-9]+");
                        if (!hasUpperLetterAndDigits)
                        {
                            this.DebugLog("WARNING: One or more of your Lauterbach Debug Pods has an invalid name.");
                            this.DebugLog("It is recommended to rename this pod according to: http://docs.example/How_to_rename_a_Debug_Pod.");
                        }
                    }
                    catch (Exception e) when (!(e is SetupException))
                    {
                        this.DebugLog("Failed trying to send Lauterbach get device ID string descriptor 17 to pod.");
                        this.DebugLog("The Lauterbach POD has old and outdated USB firmware.");
                        // Cannot rename the device without proper updated firmware.
                    }

                    this.DebugLog("Name of device at location " + element + " is: " + configuration.Node);
                    return new ResourceLock(QBAT_TEMP_FOLDER, element);
                }
            }
            return null;
        }

        // Attach to trace32
        private void AttachAPI()
        {
            this.DebugLog("Attaching the Trace32 automation API...");
            // Any earlier connection is exited, so a reattach after a dropped link starts from a
            // new T32API.
            if (this.api != null)
            {
                this.api.Exit();
            }

            // Create the T32 API
            this.api = new T32API();

            // Initalize the API connection
            int retVal = api.Config("NODE=", "localhost");
            retVal = api.Config("PACKLEN=", configuration.PacketLen.ToString());
            retVal = api.Config("PORT=", configuration.Port.ToString());
            // Forces at least one pass of the retry loop; the Config return values are not
            // checked.
            retVal = 1;

            // Retry 40 times @ 500ms = 20 seconds
            int tryCount = 1;
            const int MAX_TRIES = 40;
            // Each attempt runs Exit, Init, Attach and Ping, and only Ping's return decides
            // success. 40 tries at 500 ms give about 20 s before SetupException.
            while (retVal != 0 && tryCount <= MAX_TRIES && !Env.QTMInfo.CheckForAnyStopAbortMsg)
            {
                this.DebugLog($"Attempting to init API (Attempt {tryCount}/{MAX_TRIES})...");
                Thread.Sleep(500);
                retVal = api.Exit();
                retVal = api.Init();
                retVal = api.Attach(1);
                retVal = api.Ping();
                tryCount++;
            }
            // This check comes first, so a stop/abort that ends the loop with retVal nonzero is
            // reported as SetupException.
            if (retVal != 0)
            {
                throw new SetupException("Failed to connect to Trace32. Check JTAG is connected and target is up.");
            }
            else if (Env.QTMInfo.CheckForAnyStopAbortMsg)
            {
                throw new QBATTestException("Connection to Trace32 was aborted due to a stop/abort sent by the user.");
            }
        }

        // Cleanup old Trace32 processes that may have been an issue last time QBAT ran
        private void CleanupOldT32Processes()
        {
            // A running Trace32 is killed if not responding, or closed if its parent is not a
            // running QSPR process; those started by a live QSPR are left alone.
            List<Process> qsprProcs = Process.GetProcessesByName("QSPR").ToList();
            List<Process> t32Procs = Process.GetProcessesByName("t32marm").ToList();
            t32Procs = t32Procs.Union(Process.GetProcessesByName("t32marm64")).ToList();

            List<int> qsprProcIds = new List<int>();
            foreach (Process qsproc in qsprProcs)
            {
                qsprProcIds.Add(qsproc.Id);
            }
            foreach (Process t32Proc in t32Procs)
            {
                // if the T32 process is not responding OR was not launched by a QSPR instance ( it seems T32 can detach from QSPR and live afterwards )
                if (!t32Proc.HasExited)
                {
                    Process parentProc = t32Proc.GetParentProcess();

                    // Kill poorly behaving processes
                    if (!t32Proc.Responding)
                    {
                        t32Proc.Kill();
                    }
                    // Close T32 processes that have been orphaned by their parent QSPR process (QSPR crashed)
                    else if (parentProc == null || !qsprProcIds.Contains(parentProc.Id))
                    {
                        t32Proc.CloseMainWindow();
                    }
                }
            }
        }

        #endregion

        #region Trace32 Utility Methods

        /// <summary>
        /// Check to see if the target is currently at a breakpoint
        /// </summary>
        /// <returns></returns>
        /// <exception cref="QBATTestException">Could not successfully communicate with target</exception>
        private bool AtBreakpoint()
        {
            string file = QBAT_TEMP_FOLDER + configuration.ID() + "_stacktrace.txt";
            if (Directory.Exists(file))
            {
                Directory.Delete(file);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            string resp;
            // Frame window output goes to a per-ID file that is read back and deleted. These run
            // on every poll of CollectResults, so they are not logged as TX.
            Trace32Command("printer.open " + file, out resp, false);
            Trace32Command("wp.var.Frame", out resp, false);
            Trace32Command("printer.close", out resp, false);

            string stacktrace = File.ReadAllText(file);
            File.Delete(file);

            // False when the frame list shows test_AwaitTermination or qbat_wait; true for a halt
            // anywhere else, such as a Trace32 breakpoint at main.
            return !(stacktrace.Contains("|test_AwaitTermination") || 
                     stacktrace.Contains("|qbat_wait"));
        }

        /// <summary>
        /// Sends a command to Trace32 and logs the command output
        /// </summary>
        /// <param name="command"></param>
        /// <param name="resp"></param>
        /// <returns><b>True</b> if success</returns>
        private bool Trace32Command(string command, out string resp, bool logToWindow = true)
        {
            // Check if trace32 process has exited
            if (t32Exe == null || t32Exe.HasExited)
            {
                // Every command relaunches Trace32 if it has exited and reattaches if Ping fails,
                // so callers may run after Trace32 closed; a relaunch locks a port and a pod
                // again.
                LaunchT32();
            }

            // Check if the trace32 connection has been dropped (can happen when target freezes)
            if (api.Ping() != 0)
            {
                AttachAPI();
            }

            // The PRINT "" below empties the message line, so GetMessage afterwards returns only
            // this command's output.
            int retVal = 0;

            // Clear the message frame
            retVal = api.Cmd("PRINT \"\"");

            // From Lauterbach Spec: Execution of PRINT, LIST, B.LIST and T.LIST is blocked while a Data.List window 
            //   scrolling is waiting for data to be loaded or executed src lines before the centered line are available.

            // If there are any files that are still pending to load over JTAG for the data window, then this will block until we receive an acknowledge that they have finished loading

            // Set the command
            retVal = api.Cmd(command);

            // We have to explicitly log to show the "PRINT" cmd blocking in the remote window rather than buffering
            if (logToWindow)
            {
                this.DebugLog("[TX] " + command);
            }

            // Wait until command is ran, i.e. because of PRINT the blocking until the instruction before is run
            int state = 1;
            // Polls every 10 ms while the practice state is 1, with no time limit, so a command
            // that never finishes blocks here.
            while (state == 1)
            {
                retVal = api.GetPracticeState(ref state);
                Thread.Sleep(10);
            }

            // Get the output of the command
            resp = "";
            short rdy = 0;
            api.GetMessage(ref resp, ref rdy);

            // If there was output, log it
            if (!string.IsNullOrWhiteSpace(resp))
            {
                this.DebugLog("[RX] " + resp);
            }

            return retVal == 0;
        }

        /// <summary>
        /// Start a terminal piping port to a live display
        /// </summary>
        private void StartTerminal()
        {
            // Initialize settings for terminal
            string resp;
            bool cmdSuccess = true;

            // The pipe is created once and reused while it listens. Its handler logs each line and
            // appends it to terminalLog, which LoadAndExecuteTest clears before and logs after
            // every test.
            if (pipe == null || !pipe.IsListening)
            {
                // Ensure any previous pipe is stopped
                if (pipe != null) { pipe.StopListening(); }

                // Hook up the piping
                pipe = new NamedPipeServer(configuration.ID());
                pipe.OnPipeMessageRecieved += (object src, PipedMessageEventArgs result) =>
                {
                    this.Log(configuration.ID(), result.Line);
                    terminalLog.AppendLine(result.Line);
                };
            }

            // Standard Configuration
            cmdSuccess &= Trace32Command("SCREEN", out resp);
            cmdSuccess &= Trace32Command("TERM.RESET", out resp);
            cmdSuccess &= Trace32Command("WINPOS 0. 0. 85. 27. 13. 1. DTS", out resp);
            cmdSuccess &= Trace32Command("TERM.SIZE 132 500", out resp);
            cmdSuccess &= Trace32Command("TERM.METHOD ARMSWI", out resp);
            cmdSuccess &= Trace32Command("TERM.MODE VT100", out resp);
            cmdSuccess &= Trace32Command("TERM.GATE", out resp);
            // "\\" + "\\.\\pipe\\" yields \\.\pipe\<ID>, the same name the NamedPipeServer was
            // created with, so terminal output reaches the handler above.
            cmdSuccess &= Trace32Command("TERM.PIPE \\" + "\\.\\pipe\\" + configuration.ID(), out resp);

            // Verify that the pipe is properly set up
            if (!pipe.IsListening)
            {
                pipe.StartListening();
            }
        }

        /// <summary>
        /// The size is parsed as hex with its "0x" prefix, so "0x4" gives 4 and the command becomes
        /// "r.s pc register(pc)+4".
        /// </summary>
        private void IncrementProgramCounter(string instructionSize)
        {
            string resp = "";

            // Convert instruction size to a usable number.
            int num = Convert.ToInt32(instructionSize, 16);

            // Incremnet the PC by the instruction size
            Trace32Command("r.s pc register(pc)+" + num.ToString(), out resp);
        }

        /// <summary>
        /// Writes args to VCD CPU target memory for unit test ( all memory from specified address ) 
        /// </summary>
        /// <param name="data"></param>
        /// <exception cref="QBATTestException">Could not otherwise successfully write to the shared memory region</exception>
        private void WriteSharedMemory(string hexAddr, string hexSize, string data)
        {
            // Convert the specified address and size to integers
            int arg_addr = Convert.ToInt32(hexAddr, 16);
            // Convert.ToInt32 with base 16 accepts the "0x" prefix UpdateConfiguration requires;
            // text that is not hex throws FormatException here.
            int arg_size = Convert.ToInt32(hexSize, 16);

            // Clear the whole region if there is no data
            int retVal = 0;
            // Null or empty data zeroes all arg_size bytes, so ReadSharedMemory then returns "".
            if (string.IsNullOrEmpty(data))
            {
                retVal = api.WriteMemory(arg_addr, 0xC0, new Byte[arg_size], arg_size);
                if (retVal != 0)
                {
                    throw new QBATTestException("Could not successfully write to shared memory on target.");
                }
                else
                {
                    return;
                }
            }

            // Convert the arguments to byte[]
            var dataList = data.Select(c => Convert.ToByte(c)).ToList();

            // Add a terminating character to the end of the string
            dataList.Add(0);

            // Check that there is enough memory available for the parameters to be read
            if (dataList.Count > arg_size)
            {
                throw new QBATTestException("The number of arguments is too large to write to the target shared memory.");
            }

            // Write the memory to the target
            retVal = api.WriteMemory(arg_addr, 0xC0, dataList.ToArray(), dataList.Count);
            if (retVal != 0)
            {
                throw new QBATTestException("Could not successfully write to shared memory on target.");
            }
            else
            {
                // Verify it writes properly
                string readBack = ReadSharedMemory(hexAddr, hexSize);

                // The read-back stops at the first zero byte, so it equals data only when data
                // holds no NUL character of its own.
                if (readBack != data)
                {
                    throw new QBATTestException("Did not successfully write data to shared memory. Data = " + data + ", Result = " + readBack);
                }
            }
        }

        /// <summary>
        /// Reads VCD CPU target memory for unit test ( all memory from specified address )
        /// </summary>
        /// <param name="hexAddr"></param>
        /// <param name="hexSize"></param>
        /// <returns></returns>
        /// <exception cref="QBATTestException">Could not otherwise successfully read from shared memory region</exception>
        private string ReadSharedMemory(string hexAddr, string hexSize)
        {
            // Convert the size to an integer
            int arg_size = Convert.ToInt32(hexSize, 16);

            // Convert the address to an integer
            int arg_addr = Convert.ToInt32(hexAddr, 16);

            // The address to end the read ( read byte by byte and stop at the terminating character )
            int arg_end_addr = arg_addr + arg_size;

            string retString = "";

            // Reads one byte per call until a zero byte or the end of the region. "abc" followed
            // by 0 takes four reads and returns "abc"; a region with no zero returns all arg_size
            // characters.
            for (int argAddr = arg_addr; argAddr < arg_end_addr; argAddr++)
            {
                // Create the array that will hold the output of the command
                byte[] tempData = new byte[1];

                // Actually Read the memory
                int retVal = api.ReadMemory(argAddr, 1, ref tempData, 1);

                if (retVal != 0)
                {
                    throw new QBATTestException("Could not successfully read shared memory region on target.");
                }
                else
                {
                    if (tempData[0] == 0)
                        break;
                    retString += Convert.ToChar(tempData[0]);
                }

            }

            return retString;
        }

        /// <summary>
        /// Get the value of PassFail memory 0x00000002 is an halted test
        /// </summary>
        /// <param name="hexAddr"></param>
        /// <param name="hexSize"></param>
        /// <returns></returns>
        private string ReadPassFailMemory(string hexAddr, string hexSize)
        {
            // Convert the address to an integer
            int arg_addr = Convert.ToInt32(hexAddr, 16);
            int arg_size = Convert.ToInt32(hexSize, 16);
            byte[] tempMemory = new byte[arg_size];

            // Read the memory from the target
            int retVal = api.ReadMemory(arg_addr, 1, ref tempMemory, arg_size);
            if (retVal != 0)
            {
                throw new QBATTestException("Could not successfully read pass/fail memory on target.");
            }
            else
            {
                var resultString = new StringBuilder(2 * tempMemory.Length);
                // Bytes are appended last to first, so the value reads as a little-endian word.
                // Target bytes 01 00 00 00 with size 0x4 give "00000001", which is RESULT_PASS.
                // Only a four-byte size yields the eight digits the RESULT_ constants have; any
                // other size matches none of them, and CollectResults throws.
                for (int i = tempMemory.Length - 1; i >= 0; i--)
                {
                    resultString.AppendFormat("{0:x2}", tempMemory[i]);
                }
                return resultString.ToString();
            }
        }

        /// <summary>
        /// Set the pass / fail penalty phrase after unit test completes
        /// </summary>
        /// <param name="hexAddr"></param>
        private void ClearPassFailMemory(string hexAddr)
        {
            int arg_addr = Convert.ToInt32(hexAddr, 16);
            // Four 0x55 bytes read back as "55555555", which matches no RESULT_ code, so a
            // leftover pass or fail cannot be taken for the next test's result.
            byte[] tempMemory = new byte[4];
            for (int i = 0; i < tempMemory.Length; i++)
            {
                tempMemory[i] = 0x55;
            }

            // Write the memory to the target
            int retVal = api.WriteMemory(arg_addr, 0xC0, tempMemory, tempMemory.Length);
            if (retVal != 0)
            {
                throw new QBATTestException("Could not successfully clear pass/fail memory on target.");
            }
        }

        private string GetWaitStrategy()
        {
            // note:  after target reset, T32 target (CPU) is not available for some time and commands issued come back with "access timeout, processor running"
            bool cmdSuccess = true;
            string resp = "";

            // Retries with no limit while the target answers "access timeout, processor running".
            do
            {
               // cmdSuccess is and-ed across retries, so one failed Trace32Command makes the
               // result null even if a later retry succeeds.
               cmdSuccess &= Trace32Command("VAR QBAT_WAIT_STRATEGY", out resp, true);
               if (resp.Equals("symbol not found"))
               {
                   cmdSuccess = false;
                   // we have to stop and return null
                   break;
               }
               else if (resp.Equals("QBAT_WAIT_STRATEGY = ERROR:BUSERROR"))
               {
                   // We don't have the information we need because the wait_strategy symbol was not added to the build
                   // -- sometimes the symbol PASS|FAIL|UNKNWON is available when there is a bus error like this one.
                   cmdSuccess = false;
                   // we have to stop and return null
                   break;
               }
            } while (resp.Contains("access timeout, processor running"));

            if (cmdSuccess)
            {
                // WAIT_STRATEGY can be one of: 'bkpt_inst', 'wp_exec', 'break_set'
                //   messsge returns something like this QBAT_WAIT_STRATEGY = 0x1
                resp = resp.Replace(" ", "");
                // Worked example: "QBAT_WAIT_STRATEGY = 0x1" loses its spaces, becoming
                // "QBAT_WAIT_STRATEGY=0x1". The text after "=" is "0x1", which becomes "1" and
                // equals QBAT_WAIT_BREAK_SET.
                resp = Regex.Match(resp, "(?<=(=)).*").ToString();
                resp = resp.Replace("0x", "");
            }

            // Null when the symbol is missing or reads as a bus error. Null equals neither wait
            // constant, so callers then set no qbat_wait breakpoint and do not move the PC.
            return cmdSuccess ? resp : null;
        }

        #endregion

        #endregion
    }
}
