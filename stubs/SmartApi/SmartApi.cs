// Stand-in for the Smart API, a host program that can't be had here: a plain UDP listener on
// 127.0.0.1:5556 that answers each datagram with a reply made from what it received, so that
// ConsoleApplication4 has something to talk to. It is not the real Smart API.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SmartApi;

public static class SmartApiStandIn
{
    public const int Port = 5556;

    public static async Task Main()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
        Console.WriteLine($"Smart API stand-in listening on 127.0.0.1:{Port}");
        await ServeAsync(udp, CancellationToken.None);
    }

    /// <summary>Answers every datagram with "Smart API: " and the text it carried.</summary>
    public static async Task ServeAsync(UdpClient udp, CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            var request = await udp.ReceiveAsync(cancel);
            var answer = Encoding.UTF8.GetBytes("Smart API: " + Encoding.UTF8.GetString(request.Buffer));
            await udp.SendAsync(answer, request.RemoteEndPoint, cancel);
        }
    }
}
