/*
 * Runs the capture program as a separate process through CaptureRun and checks its exit codes and
 * the JSON lines it prints. ArgumentTests covers argument handling alone. CaptureTests first waits
 * for a listening or adapters status line, then drives loopback traffic through Traffic. It parses
 * every output line as JSON and rebuilds each direction's base64 payloads, in line order, to
 * compare with the bytes that were sent.
 */
using System.Text.Json;
using Xunit;

public class ArgumentTests
{
    [Fact]
    public void SelftestPasses()
    {
        using var run = new CaptureRun("--selftest");
        Assert.Equal(0, run.Exit());
        Assert.Equal("selftest passed", run.Lines.Last());
    }

    [Fact]
    public void NoPortPrintsTheUsageAndExits2()
    {
        using var run = new CaptureRun();
        Assert.Equal(2, run.Exit());
        Assert.StartsWith("usage: capture.exe --port", run.Errors.ToString());
        // The usage text goes only to Errors, so the JSON output stays empty.
        Assert.Empty(run.Lines);
    }

    [Fact]
    public void PortThatIsNoNumberIsOneErrorLineAndExits9()
    {
        using var run = new CaptureRun("--port", "x");
        Assert.Equal(9, run.Exit());
        // A non-numeric port gives exactly one output line, a JSON object whose first key is
        // error.
        Assert.StartsWith("{\"error\":", Assert.Single(run.Lines));
    }
}

public class CaptureTests
{
    /// <summary>
    /// The two payloads differ, so a c2s check can never pass on s2c bytes, or the other way round.
    /// </summary>
    static readonly byte[] Request = "ping from the client"u8.ToArray();
    static readonly byte[] Reply = "pong from the server"u8.ToArray();

    /// <summary>
    /// Any output line that is not valid JSON makes Parse throw, which fails the test.
    /// </summary>
    static List<JsonElement> Parse(List<string> lines) => lines.Select(line => JsonDocument.Parse(line).RootElement).ToList();

    /// <summary>The bytes of every detail line in one direction, in order.</summary>
    static byte[] Data(List<JsonElement> lines, string dir) => lines
        .Where(line => line.TryGetProperty("dir", out var d) && d.GetString() == dir)
        .SelectMany(line => Convert.FromBase64String(line.GetProperty("data").GetString()!)).ToArray();

    [Fact]
    public void ListShowsTheLoopbackAdapter()
    {
        // The index must be all decimal digits, the form that --device takes in the next test.
        Assert.Matches(@"^\d+$", CaptureRun.LoopbackIndex());
    }

    [Fact]
    public void ReportsAnExchangeOnThePort()
    {
        using var server = Traffic.Listen();
        using var run = new CaptureRun("--port", server.Port(), "--seconds", "3");
        Assert.NotNull(run.WaitFor(line => line.GetProperty("status").GetString() == "listening"));
        // A send that a reset leaves unacknowledged must not hold up or skew the next connection's rtt.
        Traffic.SendAndReset(server, Request);
        // The half-second pause keeps the reset connection's packets apart in time from the
        // exchange that follows.
        Thread.Sleep(500);
        Traffic.Exchange(server, Request, Reply);
        Assert.Equal(0, run.Exit());

        List<JsonElement> lines = Parse(run.Lines);
        // The second output line must match exactly: the device name is written with each
        // backslash JSON-escaped as two.
        Assert.Equal("{\"status\":\"locked\",\"device\":\"\\\\Device\\\\NPF_Loopback\"}", run.Lines[1]);
        // At least one rtt must lie from 0 to 249 inclusive.
        Assert.Contains(lines, line => line.TryGetProperty("rtt", out var rtt) && rtt.GetInt64() >= 0 && rtt.GetInt64() < 250);
        // Client data appears twice, first from the reset send and then from the exchange, because
        // Data joins lines in output order.
        Assert.Equal(Request.Concat(Request), Data(lines, "c2s"));
        Assert.Equal(Reply, Data(lines, "s2c"));
        Assert.Contains(lines, line => line.TryGetProperty("syn", out _));
        Assert.Contains(lines, line => line.TryGetProperty("fin", out _));
    }

    [Fact]
    public void DeviceTakesTheAdapterAtItsListIndex()
    {
        using var server = Traffic.Listen();
        using (var run = new CaptureRun("--port", server.Port(), "--seconds", "3", "--device", CaptureRun.LoopbackIndex()))
        {
            // With --device given, the status line must report exactly one adapter.
            Assert.NotNull(run.WaitFor(line => line.GetProperty("adapters").GetInt32() == 1));
            Traffic.Exchange(server, Request, Reply);
            Assert.Equal(0, run.Exit());
            Assert.Equal(Request, Data(Parse(run.Lines), "c2s"));
        }

        // Index 99 is taken to be past the end of the adapter list, which must give exit 4 and one
        // error line.
        using var missing = new CaptureRun("--port", server.Port(), "--device", "99");
        Assert.Equal(4, missing.Exit());
        Assert.Equal("{\"error\":\"no usable capture device\"}", Assert.Single(missing.Lines));
    }

    [Fact]
    public void StdinMovesThePortAndItsEndStopsTheProgram()
    {
        using var first = Traffic.Listen();
        using var second = Traffic.Listen();
        using var run = new CaptureRun("--port", first.Port(), "--seconds", "60");
        Assert.NotNull(run.WaitFor(line => line.GetProperty("status").GetString() == "listening"));
        run.Input.WriteLine("port " + second.Port());
        run.Input.WriteLine("port 0");
        run.Input.Flush();

        // Each reader takes up a new port between two reads, so the exchange goes on until it's seen.
        JsonElement? seen = null;
        // Up to 20 tries, each waiting 500 for a detail line, well inside the 60-second capture.
        for (int attempt = 0; attempt < 20 && seen == null; attempt++)
        {
            Traffic.Exchange(second, Request, Reply);
            seen = run.WaitFor(line => line.TryGetProperty("dir", out _), 500);
        }
        Assert.NotNull(seen);

        run.Input.Close();
        // Only closing stdin ends this run, so Exit is given 10000 instead of its default.
        Assert.Equal(0, run.Exit(10000));
        Assert.DoesNotContain(run.Lines, line => line.Contains("error"));
    }
}
