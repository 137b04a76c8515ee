using System;
using System.Net.Sockets;
using System.Collections.Generic;

namespace RA_Simu
{
    /// <summary>
    /// TCP client whose background thread reads the stream byte by byte and cuts it into messages
    /// at Delimiter.
    /// </summary>
    class Communication
    {
        TcpClient client;
        Exception ex;
        public Communication() { }

        public Communication(string serverIP, int serverPort)
        {
            ServerIP = serverIP;
            ServerPort = serverPort;
        }

        /// <summary>
        /// Server IP Address to Connect
        /// </summary>
        public string ServerIP { get; set; } = "127.0.0.1";

        /// <summary>
        /// Server Port No to Connect
        /// </summary>
        public int ServerPort { get; set; } = 12000;

        /// <summary>
        /// Communication Timeout in milliseconds (default 5000ms)
        /// </summary>
        public int TimeoutMs { get; set; } = 5000;

        /// <summary>
        /// Receive data buffer
        /// </summary>
        Queue<string> Buffer = new Queue<string>();

        /// <summary>
        /// Delimiter of message sentence
        /// </summary>
        public string Delimiter { get; set; } = "\r";

        // NetworkStream for message exchange
        NetworkStream ns = null;

        /// <summary>
        /// Returns whether the connection is valid
        /// True	: Connected
        /// False	: Not connected or connection is disconnected
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // TcpClient.Connected reflects the last socket operation, so a peer close shows up
                // only after the reader loop detects it.
                return client != null ? client.Connected : false;
            }
        }

        /// <summary>
        /// Connect to Server
        /// </summary>
        /// <returns>
        /// True	: Connect Success
        /// False	: Connect Failed
        /// </returns>
        public bool Connect()
        {
            try
            {
                // Disconnect nulls the client, so a reconnect after a disconnect creates a fresh
                // TcpClient here.
                if (client == null) client = new TcpClient();

                // Try to connect
                client.Connect(ServerIP, ServerPort);

                // Sucessfully connected
                if (client.Connected)
                {
                    ns = client.GetStream();

                    // Drops messages left from an earlier connection before the new reader starts
                    // filling the queue.
                    Buffer.Clear();
                    // All Recieved handlers run on this thread, so a slow handler delays reading
                    // further bytes.
                    System.Threading.Thread t = new System.Threading.Thread(() =>
                    {
                        // read data from the NetworkStream			
                        // Message string storage
                        string MsgBuffer = "";
                        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                        bool isStopwatchStarted = false;
                        // Loop until the connection is valid 
                        while (client != null && client.Connected)
                        {
                            try
                            {
                                // If there is message to take over
                                if (ns.DataAvailable)
                                {
                                    // Same lock as Send, so a read never interleaves with a write
                                    // on the shared stream.
                                    lock (ns)
                                    {
                                        // The timeout is measured from the first byte of a
                                        // message, not from the last byte received.
                                        if (!isStopwatchStarted)
                                        {
                                            isStopwatchStarted = true;
                                            sw.Reset();
                                            sw.Start();
                                        }
                                        // Each byte becomes one char, so only single-byte text is
                                        // reassembled correctly.
                                        MsgBuffer += (char)ns.ReadByte();
                                    }

                                    // Checked after every byte, so a message ends as soon as the
                                    // delimiter's last character arrives.
                                    if (MsgBuffer.Contains(Delimiter))
                                    {
                                        // Removes every occurrence of the delimiter. A delimiter
                                        // alone yields an empty message.
                                        MsgBuffer = MsgBuffer.Replace(Delimiter, "");
                                        // Enqueue buffer
                                        Buffer.Enqueue(MsgBuffer);
                                        // Send event
                                        if (Recieved != null)
                                        {
                                            Recieved(this, new StringEventArg(MsgBuffer));
                                        }
                                        sw.Stop();
                                        MsgBuffer = "";
                                        isStopwatchStarted = false;
                                    }
                                }
                                // Check timeout timer
                                if (isStopwatchStarted && sw.ElapsedMilliseconds > TimeoutMs)
                                {
                                    // An incomplete message older than TimeoutMs is handed to
                                    // T1TimeoutOccured and then discarded.
                                    sw.Stop();
                                    isStopwatchStarted = false;
                                    if (T1TimeoutOccured != null)
                                    {
                                        T1TimeoutOccured(this, new StringEventArg(MsgBuffer));
                                    }
                                    MsgBuffer = "";
                                }
                                // Readable with nothing available means the peer closed the
                                // connection.
                                if (client.Client.Poll(1, SelectMode.SelectRead))
                                {
                                    if (client.Client.Available == 0)
                                    {
                                        Disconnect();
                                        Console.WriteLine("Disconnected.");
                                        return;
                                    }
                                }
                                // Keeps the polling loop from spinning a core at full load.
                                System.Threading.Thread.Sleep(1);
                            }
                            catch
                            {
                                // Any stream or socket error ends the loop and falls through to
                                // Disconnect.
                                break;
                            }
                        }
                        Disconnect();
                        Console.WriteLine("Disconnected.");
                    });
                    t.Start();
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // Main retries Connect about every millisecond, so a repeated identical error is
                // printed only once.
                if (ex == null || e.Message != ex.Message)
                {
                    Console.WriteLine(e.Message);
                }
                ex = e;
                return false;
            }
        }

        /// <summary>
        /// Send string data to Server
        /// </summary>
        /// <param name="cmd">Send string data</param>
        /// <returns>
        /// True	: Send Success
        /// False	: Send Failed
        /// </returns>
        public bool Send(string cmd)
        {
            // Undeliverable unless the connection is valid
            if (IsConnected)
            {
                // Convert string to bytes
                byte[] data;
                // Shared with the reader thread. Callers on both the main and reader threads send
                // through here.
                lock (ns)
                {
                    // Encoding.ASCII turns characters outside ASCII into '?'.
                    data = System.Text.Encoding.ASCII.GetBytes(cmd + Delimiter);
                    // Send the prepared data to the server
                    ns.Write(data, 0, data.Length);
                }

                // Success
                return true;
            }
            return false;
        }

        /// <summary>
        /// Has recieved message
        /// </summary>
        public bool IsRecieved
        {
            get
            {
                return Buffer.Count > 0;
            }
        }

        public event EventHandler<StringEventArg> Recieved;
        public event EventHandler<StringEventArg> T1TimeoutOccured;

        /// <summary>
        /// API for terminating existing communication connections
        /// </summary>
        public void Disconnect()
        {
            // Called from both the reader thread and the main thread. Nulling client also ends the
            // reader loop.
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }

        /// <summary>
        /// Returns one message in receive buffer
        /// Return value is empty string if buffer empty
        /// </summary>
        /// <returns>One message in receive buffer</returns>
        public string GetRecievedMessage()
        {
            // A received empty message also returns "", so check IsRecieved to tell it from an
            // empty queue.
            if (Buffer.Count > 0)
            {
                return Buffer.Dequeue();
            }
            return "";
        }
    }

    public class StringEventArg : EventArgs
    {
        public string StringItem;

        public StringEventArg(string item)
        {
            StringItem = item;
        }
    }
}
