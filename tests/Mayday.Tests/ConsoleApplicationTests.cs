/*
 * Runs the ConsoleApplication4 executable under mono, taking its path from the assembly metadata
 * entry keyed "ConsoleApplication4", and compares its trimmed standard output. One test first
 * serves SmartApiStandIn on its port, so the program should print the echoed "Smart API: MayDay".
 * The other starts nothing on that port and expects "Timeout" after at least 4.5 seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SmartApi;

namespace Mayday.Tests;

/// <summary>ConsoleApplication4 run under Mono, as its users run it.</summary>
public class ConsoleApplicationTests
{
    private static async Task<string> RunAsync()
    {
        var exe = typeof(ConsoleApplicationTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "ConsoleApplication4").Value!;
        using var process = Process.Start(new ProcessStartInfo("mono", [exe]) { RedirectStandardOutput = true })!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Trimming drops the trailing newline that the program writes after its one line.
        return output.Trim();
    }

    [Fact]
    public async Task PrintsTheSmartApiAnswer()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, SmartApiStandIn.Port));
        using var stop = new CancellationTokenSource();
        // This task is left running while RunAsync waits, and the socket is already bound, so the
        // program's first datagram gets an answer; stop.Cancel ends the loop.
        _ = SmartApiStandIn.ServeAsync(udp, stop.Token);
        Assert.Equal("Smart API: MayDay", await RunAsync());
        stop.Cancel();
    }

    [Fact]
    public async Task PrintsTimeoutWhenNothingAnswersWithinFiveSeconds()
    {
        var watch = Stopwatch.StartNew();
        Assert.Equal("Timeout", await RunAsync());
        Assert.InRange(watch.Elapsed.TotalSeconds, 4.5, 30);
    }
}
