// Stand-in for Lauterbach's TRACE32 Remote API and the Trace32 program and JTAG target behind it.
// The target is simulated in process: byte memory, a message line, a run state, and a small
// program file (one command a line) that D.LOAD.ELF loads and Go runs. 0 means success, as in the
// C API.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;

/// <summary>
/// A Remote API connection to the Trace32 instance on the configured port.
/// </summary>
public class T32API
{
    private const int OK = 0;
    private const int ERROR = -1;

    // One simulated target per Trace32 port, so that a reattached API finds the same target.
    private static readonly Dictionary<string, Target> Targets = new Dictionary<string, Target>();

    private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
    private Target target;

    /// <summary>
    /// Sets a connection setting such as "PORT=".
    /// </summary>
    public int Config(string key, string value)
    {
        this.settings[key] = value;
        return OK;
    }

    /// <summary>
    /// Connects to the Trace32 instance on the configured port.
    /// </summary>
    public int Init()
    {
        string port;
        if (!this.settings.TryGetValue("PORT=", out port))
        {
            return ERROR;
        }
        lock (Targets)
        {
            if (!Targets.TryGetValue(port, out this.target))
            {
                this.target = new Target();
                Targets[port] = this.target;
            }
        }
        return OK;
    }

    public int Attach(int device)
    {
        return this.target == null ? ERROR : OK;
    }

    public int Ping()
    {
        return this.target == null ? ERROR : OK;
    }

    /// <summary>
    /// Disconnects; the terminal pipe's client closes with it.
    /// </summary>
    public int Exit()
    {
        this.target?.CloseTerminal();
        this.target = null;
        return OK;
    }

    /// <summary>
    /// Runs one Trace32 command.
    /// </summary>
    public int Cmd(string command)
    {
        return this.target != null && this.target.Execute(command.Trim()) ? OK : ERROR;
    }

    /// <summary>
    /// 0: no PRACTICE script is running; commands here finish before Cmd returns.
    /// </summary>
    public int GetPracticeState(ref int state)
    {
        state = 0;
        return this.Ping();
    }

    public int GetMessage(ref string message, ref short mode)
    {
        if (this.target == null)
        {
            return ERROR;
        }
        message = this.target.Message;
        mode = 0;
        return OK;
    }

    /// <summary>
    /// Runs the program on from where it stopped, until a Break or its end.
    /// </summary>
    public int Go()
    {
        if (this.target == null)
        {
            return ERROR;
        }
        this.target.Run();
        return OK;
    }

    public int Stop()
    {
        return this.Ping();
    }

    /// <summary>
    /// 2: stopped, the only state a program leaves the simulated target in.
    /// </summary>
    public int GetState(ref int state)
    {
        state = 2;
        return this.Ping();
    }

    public int ReadMemory(int address, int access, ref byte[] buffer, int size)
    {
        if (this.target == null)
        {
            return ERROR;
        }
        for (int i = 0; i < size; i++)
        {
            buffer[i] = this.target.Read(address + i);
        }
        return OK;
    }

    public int WriteMemory(int address, int access, byte[] buffer, int size)
    {
        if (this.target == null)
        {
            return ERROR;
        }
        for (int i = 0; i < size; i++)
        {
            this.target.Write(address + i, buffer[i]);
        }
        return OK;
    }

    /// <summary>
    /// The simulated target and the Trace32 state that belongs to it.
    /// </summary>
    private class Target
    {
        private readonly Dictionary<int, byte> memory = new Dictionary<int, byte>();
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>();
        private string[] program = new string[0];
        private int nextLine;
        // The function the program is stopped in, as the frame window shows it.
        private string frame = "main";
        private string printerFile;
        private string pipeName;
        private StreamWriter terminal;

        /// <summary>
        /// The message line: what the last command printed.
        /// </summary>
        public string Message { get; private set; } = "";

        public byte Read(int address)
        {
            byte value;
            return this.memory.TryGetValue(address, out value) ? value : (byte)0;
        }

        public void Write(int address, byte value)
        {
            this.memory[address] = value;
        }

        public void Run()
        {
            while (this.nextLine < this.program.Length)
            {
                string line = this.program[this.nextLine++].Trim();
                if (line.Equals("Break", StringComparison.OrdinalIgnoreCase))
                {
                    // Where a test waits for the host.
                    this.frame = "qbat_wait";
                    return;
                }
                // Blank lines and ";" comments are skipped.
                if (line.Length > 0 && !line.StartsWith(";"))
                {
                    this.Execute(line);
                }
            }
            this.frame = "test_AwaitTermination";
        }

        /// <summary>
        /// Runs one command; false when it fails.
        /// </summary>
        public bool Execute(string command)
        {
            Match m;
            if ((m = Match(command, @"^PRINT(?:\s+(.*))?$")).Success)
            {
                this.Message = this.Print(m.Groups[1].Value.Trim());
            }
            else if ((m = Match(command, @"^D\.LOAD\.ELF\s+""(.*)""$")).Success)
            {
                if (!File.Exists(m.Groups[1].Value))
                {
                    return false;
                }
                this.program = File.ReadAllLines(m.Groups[1].Value);
                this.nextLine = 0;
                this.frame = "_start";
            }
            else if ((m = Match(command, @"^Data\.Set\s+(\S+)\s+%Long\s+(\S+)$")).Success)
            {
                byte[] value = BitConverter.GetBytes(Convert.ToUInt32(m.Groups[2].Value, 16));
                this.WriteBytes(m.Groups[1].Value, value);
            }
            else if ((m = Match(command, @"^Data\.Set\s+(\S+)\s+""(.*)""\s+0$")).Success)
            {
                byte[] text = Array.ConvertAll((m.Groups[2].Value + "\0").ToCharArray(), c => (byte)c);
                this.WriteBytes(m.Groups[1].Value, text);
            }
            else if ((m = Match(command, @"^Var\.Assign\s+(\w+)\s*=\s*(.*)$")).Success)
            {
                this.variables[m.Groups[1].Value] = m.Groups[2].Value.Trim();
            }
            else if ((m = Match(command, @"^VAR\s+(\w+)$")).Success)
            {
                string value;
                this.Message = this.variables.TryGetValue(m.Groups[1].Value, out value)
                    ? m.Groups[1].Value + " = " + value
                    : "symbol not found";
            }
            else if (Match(command, @"^g\s+\$Super\$\$main$").Success)
            {
                this.frame = "main";
            }
            else if ((m = Match(command, @"^printer\.open\s+(.*)$")).Success)
            {
                this.printerFile = m.Groups[1].Value.Trim();
            }
            else if (Match(command, @"^wp\.var\.Frame$").Success && this.printerFile != null)
            {
                File.WriteAllText(this.printerFile, "-000|" + this.frame + "()" + Environment.NewLine);
            }
            else if (Match(command, @"^printer\.close$").Success)
            {
                this.printerFile = null;
            }
            else if ((m = Match(command, @"^TERM\.PIPE\s+\\\\\.\\pipe\\(.+)$")).Success)
            {
                if (m.Groups[1].Value != this.pipeName)
                {
                    this.CloseTerminal();
                    this.pipeName = m.Groups[1].Value;
                }
            }
            else if ((m = Match(command, @"^TERM\.OUT\s?(.*)$")).Success)
            {
                this.WriteTerminal(m.Groups[1].Value);
            }
            // Any other command is accepted and does nothing here.
            return true;
        }

        public void CloseTerminal()
        {
            this.terminal?.Dispose();
            this.terminal = null;
        }

        private static Match Match(string command, string pattern)
        {
            return Regex.Match(command, pattern, RegexOptions.IgnoreCase);
        }

        private string Print(string expression)
        {
            switch (expression.ToUpperInvariant())
            {
                case "IFCONFIG.DEVICENAME()":
                    return "SIMPOD1";
                case "VERSION.SERIAL.CABLE()":
                    return "C00000000001";
                default:
                    return expression.Trim('"');
            }
        }

        private void WriteBytes(string hexAddress, byte[] bytes)
        {
            int address = Convert.ToInt32(hexAddress, 16);
            for (int i = 0; i < bytes.Length; i++)
            {
                this.Write(address + i, bytes[i]);
            }
        }

        /// <summary>
        /// Writes a line to the terminal pipe, connecting to it first where needed. A line the
        /// pipe cannot take is dropped, as a terminal with no reader would.
        /// </summary>
        private void WriteTerminal(string line)
        {
            if (this.pipeName == null)
            {
                return;
            }
            try
            {
                if (this.terminal == null)
                {
                    NamedPipeClientStream client = new NamedPipeClientStream(".", this.pipeName, PipeDirection.Out);
                    client.Connect(2000);
                    this.terminal = new StreamWriter(client) { AutoFlush = true };
                }
                this.terminal.WriteLine(line);
            }
            catch (Exception e) when (e is IOException || e is TimeoutException)
            {
                this.CloseTerminal();
            }
        }
    }
}
