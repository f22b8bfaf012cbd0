using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Vwp19Control
{
    /// <summary>
    /// The line-based command connection to the unit. Commands go out one at a time; each one's
    /// answer is the first line holding Api.SuccessToken or Api.FailedToken. Events are raised on
    /// worker threads.
    /// </summary>
    public sealed class TelnetClient : IDisposable
    {
        private sealed class Job
        {
            public string Command;
            public Action<CommandResult, string> Done;
        }

        private readonly object gate = new object();
        private readonly Queue<Job> queue = new Queue<Job>();
        // The live connection, or null; each connection's threads stop once it is replaced.
        private TcpClient tcp;
        private Job current;
        private string answer;

        public event Action<bool, string> ConnectionChanged;
        public event Action<string> LineSent;
        public event Action<string> LineReceived;
        public event Action<int> PendingChanged;

        public string Host { get; private set; }
        public int Port { get; private set; }
        public bool IsConnected { get { lock (gate) return tcp != null; } }

        /// <summary>Blocks until connected; throws with a readable message when the unit can't be reached.</summary>
        public void Connect(string host, int port, int timeoutMs)
        {
            TcpClient c = new TcpClient();
            try
            {
                IAsyncResult attempt = c.BeginConnect(host, port, null, null);
                if (!attempt.AsyncWaitHandle.WaitOne(timeoutMs))
                    throw new TimeoutException("no answer from " + host + ":" + port + " within "
                                               + (timeoutMs / 1000) + " s");
                c.EndConnect(attempt);
            }
            catch
            {
                c.Close();
                throw;
            }
            NetworkStream stream = c.GetStream();
            StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            lock (gate)
            {
                tcp = c;
                Host = host;
                Port = port;
            }
            new Thread(delegate() { Read(c, new StreamReader(stream, Encoding.ASCII)); }) { IsBackground = true }.Start();
            new Thread(delegate() { Work(c, writer); }) { IsBackground = true }.Start();
            if (ConnectionChanged != null) ConnectionChanged(true, "Connected to " + host + ":" + port);
        }

        public void Disconnect(string why)
        {
            TcpClient c;
            lock (gate) c = tcp;
            Drop(c, why);
        }

        /// <summary>Queues a command; <paramref name="done"/> gets its result and the answer line.</summary>
        public void Enqueue(string command, Action<CommandResult, string> done)
        {
            bool queued = false;
            lock (gate)
            {
                if (tcp != null)
                {
                    queue.Enqueue(new Job { Command = command, Done = done });
                    Monitor.PulseAll(gate);
                    queued = true;
                }
            }
            if (!queued) done(CommandResult.NotConnected, null);
            RaisePending();
        }

        public void Dispose()
        {
            Disconnect("Closed");
        }

        private void Read(TcpClient c, StreamReader reader)
        {
            string why;
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (LineReceived != null) LineReceived(line);
                    lock (gate)
                    {
                        if (tcp == c && current != null && answer == null
                            && (Holds(line, Api.SuccessToken) || Holds(line, Api.FailedToken)))
                        {
                            answer = line;
                            Monitor.PulseAll(gate);
                        }
                    }
                }
                why = "The device closed the connection";
            }
            catch (Exception x)
            {
                why = "Connection lost: " + x.Message;
            }
            Drop(c, why);
        }

        private void Work(TcpClient c, StreamWriter writer)
        {
            while (true)
            {
                Job job;
                lock (gate)
                {
                    while (tcp == c && queue.Count == 0) Monitor.Wait(gate);
                    if (tcp != c) return;
                    job = queue.Dequeue();
                    current = job;
                    answer = null;
                }
                // Raised before the write, so the log shows the command ahead of its answer.
                if (LineSent != null) LineSent(job.Command);
                try { writer.WriteLine(job.Command); }
                catch (Exception x) { Drop(c, "Connection lost: " + x.Message); }

                CommandResult result;
                string reply;
                lock (gate)
                {
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(Api.TimeoutFor(job.Command));
                    while (tcp == c && answer == null)
                    {
                        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) break;
                        Monitor.Wait(gate, left);
                    }
                    reply = answer;
                    current = null;
                    if (reply != null) result = Holds(reply, Api.FailedToken) ? CommandResult.Failed : CommandResult.Success;
                    else result = tcp == c ? CommandResult.Timeout : CommandResult.NotConnected;
                }
                job.Done(result, reply);
                RaisePending();
            }
        }

        /// <summary>Closes the connection once; whatever was waiting ends NotConnected.</summary>
        private void Drop(TcpClient c, string why)
        {
            List<Job> dropped;
            lock (gate)
            {
                if (c == null || tcp != c) return;
                tcp = null;
                dropped = new List<Job>(queue);
                queue.Clear();
                Monitor.PulseAll(gate);
            }
            c.Close();
            foreach (Job job in dropped) job.Done(CommandResult.NotConnected, null);
            RaisePending();
            if (ConnectionChanged != null) ConnectionChanged(false, why);
        }

        private void RaisePending()
        {
            int n;
            lock (gate) n = queue.Count + (current != null ? 1 : 0);
            if (PendingChanged != null) PendingChanged(n);
        }

        private static bool Holds(string line, string token)
        {
            return line.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
