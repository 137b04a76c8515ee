/*
 * Acts as the host end of the simulator's TCP link during tests. It listens on loopback port
 * 12000, starts RA_Simu.dll under script so the program gets a terminal for keys, and accepts the
 * connection the simulator opens. Two background threads collect output: one appends everything
 * the terminal prints to screen, and the other splits the socket stream at carriage returns into
 * messages. Send, Next and Ask talk over the socket, while Type and WaitScreen drive keys and poll
 * the screen. Every wait is bounded by Timeout and fails through an xunit assertion.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RA_Simu.Tests
{
    /// <summary>
    /// Plays the host on 127.0.0.1:12000 and runs RA_Simu from its Main inside a terminal (util-linux script).
    /// </summary>
    sealed class SimHost : IDisposable
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 12000);
        readonly Process process;
        readonly StringBuilder screen = new StringBuilder();
        TcpClient client;
        BlockingCollection<string> messages;
        /// <summary>
        /// Offset into screen where the latest Type began, so WaitScreen ignores text printed
        /// before the keys were sent.
        /// </summary>
        int mark;

        public SimHost()
        {
            // The listener starts before the process so the simulator's connect attempt has
            // something to reach.
            listener.Start();
            var dll = Path.Combine(AppContext.BaseDirectory, "RA_Simu.dll");
            // With -e, script's exit code is the child's exit code, which WaitExit reports.
            var psi = new ProcessStartInfo("script", new[] { "-qfec", $"dotnet \"{dll}\"", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            process = Process.Start(psi);
            new Thread(() =>
            {
                var buf = new byte[4096];
                int n;
                while ((n = process.StandardOutput.BaseStream.Read(buf, 0, buf.Length)) > 0)
                    lock (screen) screen.Append(Encoding.UTF8.GetString(buf, 0, n));
            }) { IsBackground = true }.Start();
            // If the first connection fails, the caller never gets the object to dispose, so the
            // process and port are released here before rethrowing.
            try { Accept(); }
            catch { Dispose(); throw; }
        }

        /// <summary>Accepts the simulator's connection and checks its announcement.</summary>
        public void Accept()
        {
            var task = listener.AcceptTcpClientAsync();
            Assert.True(task.Wait(Timeout), "simulator did not connect");
            client = task.Result;
            // Each connection gets a new queue, and the thread captures it locally, so a reader
            // left over from a dropped connection cannot feed messages into the new one.
            var received = messages = new BlockingCollection<string>();
            var ns = client.GetStream();
            new Thread(() =>
            {
                var msg = new StringBuilder();
                int b;
                try
                {
                    while ((b = ns.ReadByte()) >= 0)
                    {
                        // Bytes are cast straight to char, so only single-byte text is decoded,
                        // and a final fragment with no '\r' is never queued.
                        if (b != '\r') { msg.Append((char)b); continue; }
                        received.Add(msg.ToString());
                        msg.Clear();
                    }
                }
                catch (IOException) { }
            }) { IsBackground = true }.Start();
            // The CNCT event must be the first message after every connect, including reconnects.
            Assert.Equal("eALN1.CNCT", Next());
        }

        /// <summary>Closes the host's side of the connection.</summary>
        public void Drop() => client.Close();

        public void Send(string cmd)
        {
            var data = Encoding.ASCII.GetBytes(cmd + "\r");
            client.GetStream().Write(data, 0, data.Length);
        }

        public string Next()
        {
            Assert.True(messages.TryTake(out var msg, Timeout), "no message from the simulator");
            return msg;
        }

        /// <summary>Sends a command and checks the messages that answer it, in order.</summary>
        public void Ask(string cmd, params string[] expected)
        {
            Send(cmd);
            foreach (var e in expected) Assert.Equal(e, Next());
        }

        /// <summary>Types keys into the terminal and waits until the screen shows text after them.</summary>
        public void Type(string keys, string shown)
        {
            // The mark is taken before writing, so text already on screen cannot satisfy the wait.
            lock (screen) mark = screen.Length;
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
            WaitScreen(shown);
        }

        public void WaitScreen(string shown)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                lock (screen)
                    if (screen.ToString(mark, screen.Length - mark).Contains(shown)) return;
                Assert.True(sw.Elapsed < Timeout, $"screen never showed '{shown}'");
                Thread.Sleep(20);
            }
        }

        /// <summary>Ctrl-L: the key list shows that the program reads keys.</summary>
        public void ListKeys() => Type("\x0c", "Ctrl-T: Change rotation type");

        public int WaitExit()
        {
            Assert.True(process.WaitForExit((int)Timeout.TotalMilliseconds), "program did not end");
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Killing the whole tree also stops the dotnet child of script; the exception means
            // the process has already ended.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            process.Dispose();
            client?.Close();
            listener.Stop();
        }
    }
}
