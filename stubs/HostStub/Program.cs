// HostStub: a plain stand-in for the host controller that commands the aligner, not a real host.
// It listens on 127.0.0.1:12000, accepts one RA_Simu at a time (again when it reconnects),
// prints each message it receives and sends each line typed on standard input with "\r" appended.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HostStub
{
    class Program
    {
        static NetworkStream ns = null;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 12000);
            listener.Start();
            Console.WriteLine("HostStub listening on 127.0.0.1:12000");

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var s = ns;
                    if (s == null) { Console.WriteLine("Not connected"); continue; }
                    byte[] data = Encoding.ASCII.GetBytes(line + "\r");
                    try { s.Write(data, 0, data.Length); } catch (Exception e) { Console.WriteLine(e.Message); }
                }
            }) { IsBackground = true }.Start();

            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Connected");
                    ns = client.GetStream();
                    string msg = "";
                    int b;
                    try
                    {
                        while ((b = ns.ReadByte()) >= 0)
                        {
                            if (b == '\r')
                            {
                                Console.WriteLine("--> {0}", msg);
                                msg = "";
                            }
                            else msg += (char)b;
                        }
                    }
                    catch (Exception e) { Console.WriteLine(e.Message); }
                    ns = null;
                    Console.WriteLine("Disconnected");
                }
            }
        }
    }
}
