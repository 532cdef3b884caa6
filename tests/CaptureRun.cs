using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Runs the built capture.exe under mono the way its parent program does: through its
/// arguments, a stdin pipe kept open, and its stdout lines.</summary>
sealed class CaptureRun : IDisposable
{
    static readonly string Root = FindRoot();
    readonly Process process;
    readonly BlockingCollection<string> output = new();

    /// <summary>The stdout lines read so far.</summary>
    public readonly List<string> Lines = new();
    public readonly System.Text.StringBuilder Errors = new();

    public CaptureRun(params string[] args)
    {
        var start = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(Root, "src", "bin", "Release", "net48", "capture.exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data == null) output.CompleteAdding(); else output.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (Errors) Errors.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public StreamWriter Input => process.StandardInput;

    /// <summary>Reads stdout lines until one matches, and returns it; null when none came in time.</summary>
    public JsonElement? WaitFor(Func<JsonElement, bool> match, int ms = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (output.TryTake(out string? line, Math.Max(0, ms - (int)clock.ElapsedMilliseconds)))
        {
            Lines.Add(line);
            JsonElement json = JsonDocument.Parse(line).RootElement;
            if (match(json)) return json;
        }
        return null;
    }

    /// <summary>Waits for the program to end, reads the rest of its stdout, and returns its exit code.</summary>
    public int Exit(int ms = 15000)
    {
        Assert.True(process.WaitForExit(ms), "capture.exe still running");
        process.WaitForExit();
        Lines.AddRange(output.GetConsumingEnumerable());
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }

    /// <summary>The index of \Device\NPF_Loopback in what --list prints.</summary>
    public static string LoopbackIndex()
    {
        using var list = new CaptureRun("--list");
        Assert.Equal(0, list.Exit());
        return list.Lines.Select(line => Regex.Match(line, @"^(\d+)\t\\Device\\NPF_Loopback\t")).Single(m => m.Success).Groups[1].Value;
    }

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "capture.cs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}

/// <summary>TCP traffic on 127.0.0.1 for the program to watch.</summary>
static class Traffic
{
    public static TcpListener Listen()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        return server;
    }

    public static string Port(this TcpListener server) => ((IPEndPoint)server.LocalEndpoint).Port.ToString();

    /// <summary>One exchange: the client sends the request, the server answers, then both close.</summary>
    public static void Exchange(TcpListener server, byte[] request, byte[] reply)
    {
        using var client = new TcpClient();
        client.Connect((IPEndPoint)server.LocalEndpoint);
        client.GetStream().Write(request);
        using (TcpClient accepted = server.AcceptTcpClient())
        {
            accepted.GetStream().ReadExactly(new byte[request.Length]);
            accepted.GetStream().Write(reply);
        }
        client.GetStream().ReadExactly(new byte[reply.Length]);
    }

    /// <summary>The client sends the request and resets the connection before the server's
    /// delayed ack goes out, so the send is never acknowledged.</summary>
    public static void SendAndReset(TcpListener server, byte[] request)
    {
        using var client = new TcpClient();
        client.Connect((IPEndPoint)server.LocalEndpoint);
        using TcpClient accepted = server.AcceptTcpClient();
        accepted.Client.SetRawSocketOption(6, 12, new byte[4]); // IPPROTO_TCP, TCP_QUICKACK off
        client.GetStream().Write(request);
        client.LingerState = new LingerOption(true, 0);
        client.Close();
    }
}
