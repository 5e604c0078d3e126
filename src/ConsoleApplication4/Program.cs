/*
 * Sends one UDP datagram to a local port and prints the reply. The loop repeats only while the
 * send itself throws; any receive result, including a timeout, ends it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ConsoleApplication4
{
    class Program
    {
        static void Main(string[] args)
        {
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 5556);
            UdpClient udpc = new UdpClient();
            // After 5000 ms, Receive throws a SocketException instead of blocking forever.
            udpc.Client.ReceiveTimeout = 5000;

            bool connected = false;
            while (!connected)
            {
                try
                {
                    string pack = "MayDay";
                    byte[] data = Encoding.UTF8.GetBytes(pack);
                    udpc.Send(data, data.Length, iep);

                    try
                    {
                        // Receive overwrites iep with the sender's endpoint.
                        byte[] rBuf = udpc.Receive(ref iep);
                        Console.WriteLine(Encoding.UTF8.GetString(rBuf));
                    }
                    catch (SocketException e)
                    {
                        // 10060 is the Winsock timeout code raised when ReceiveTimeout elapses.
                        if (e.ErrorCode == 10060)
                            Console.WriteLine("Timeout");
                        else
                            Console.WriteLine("請開啟Smart API");
                    }
                    // The inner catch also falls through to here, so one receive attempt always
                    // ends the loop.
                    connected = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("請開啟Smart API");
                }
                // This also runs on the last pass, which delays exit by 10 ms.
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
