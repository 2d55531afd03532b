using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace QBAT.TestInterface
{
    /// <summary>
    /// One line received on a named pipe.
    /// </summary>
    public class PipedMessageEventArgs : EventArgs
    {
        public PipedMessageEventArgs(string line)
        {
            this.Line = line;
        }

        public string Line { get; }
    }

    /// <summary>
    /// Serves the inbound pipe \\.\pipe\&lt;name&gt; on a background thread and raises an event
    /// for each line a client writes. When a client disconnects, the next one is taken, until
    /// the server is stopped.
    /// </summary>
    public class NamedPipeServer
    {
        private readonly string name;
        private CancellationTokenSource stop;
        private Thread thread;
        private NamedPipeServerStream server;

        public NamedPipeServer(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Raised on the server's thread for every line received.
        /// </summary>
        public event EventHandler<PipedMessageEventArgs> OnPipeMessageRecieved;

        public bool IsListening
        {
            get { return this.thread != null && this.thread.IsAlive && !this.stop.IsCancellationRequested; }
        }

        /// <summary>
        /// Starts serving the pipe.
        /// </summary>
        public void StartListening()
        {
            this.stop = new CancellationTokenSource();
            CancellationToken token = this.stop.Token;
            this.thread = new Thread(() => this.Serve(token)) { IsBackground = true };
            this.thread.Start();
        }

        /// <summary>
        /// Stops serving and frees the pipe's name.
        /// </summary>
        public void StopListening()
        {
            if (this.thread == null)
            {
                return;
            }
            this.stop.Cancel();
            // A server still waiting for a client is woken by connecting to it.
            try
            {
                using (NamedPipeClientStream wake = new NamedPipeClientStream(".", this.name, PipeDirection.Out))
                {
                    wake.Connect(100);
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
                // A client is connected: closing the pipe below ends its read.
            }
            this.server?.Dispose();
        }

        private void Serve(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream(this.name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    using (StreamReader reader = new StreamReader(server))
                    {
                        this.server = server;
                        server.WaitForConnection();
                        // A null line means the client disconnected.
                        for (string line = reader.ReadLine(); line != null && !token.IsCancellationRequested; line = reader.ReadLine())
                        {
                            this.OnPipeMessageRecieved?.Invoke(this, new PipedMessageEventArgs(line));
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The pipe was closed by StopListening.
            }
        }
    }
}
