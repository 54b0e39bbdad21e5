using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>What the tests share: a scratch home (so no test touches the real user's data), the
/// stand-in server, and launcher.json beside the launcher.</summary>
static class Support
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>The scratch home that test.runsettings gives the test host.</summary>
    public static readonly string Home = Environment.GetEnvironmentVariable("HOME") ?? "";

    static Support()
    {
        if (!Home.StartsWith("/tmp/mercyswake-tests") || !Paths.Data.StartsWith(Home))
            throw new InvalidOperationException("The tests run only with tests/test.runsettings (a scratch home)");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Home);
        Environment.CurrentDirectory = Home;
    }

    public static string Scratch(string name)
    {
        var path = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Points the launcher (this process and the exe beside it) at a server.</summary>
    public static void UseServer(string server, string? files = null) =>
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"),
            files is null ? $"{{\"server\": \"{server}\"}}" : $"{{\"server\": \"{server}\", \"files\": \"{files}\"}}");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Writes a shell script that Mono's Process.Start runs, under an exe's name.</summary>
    public static void Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body);
        Run("chmod", $"+x \"{path}\"");
    }

    /// <summary>Runs a program to its end and gives its exit code.</summary>
    public static int Run(string file, string arguments, int timeoutMs = 60000)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        Assert.True(process.WaitForExit(timeoutMs), file + " did not finish");
        return process.ExitCode;
    }
}

/// <summary>The stand-in server (stubs/Server) on a free port of 127.0.0.1, with what it printed.</summary>
public sealed class StandInServer : IDisposable
{
    readonly Process _process;
    public readonly List<string> Log = [];
    public readonly string Url;
    public readonly string MailLog = Path.Combine(Support.Scratch("mail"), "mail.log");

    public StandInServer(string arguments = "", string? signingKey = null)
    {
        Url = "http://127.0.0.1:" + Support.FreePort();
        var start = new ProcessStartInfo("dotnet",
            $"\"{Support.Repo}/stubs/Server/bin/Debug/net10.0/Server.dll\" --port {new Uri(Url).Port} --mail \"{MailLog}\" {arguments}")
        { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["PRINOZA_SIGNING_KEY"] = signingKey ?? "";
        _process = Process.Start(start)!;
        var ready = new ManualResetEventSlim();
        _process.OutputDataReceived += (_, e) => { lock (Log) Log.Add(e.Data ?? ""); if (e.Data?.StartsWith("listening") == true) ready.Set(); };
        _process.BeginOutputReadLine();
        Assert.True(ready.Wait(30000), "the stand-in server did not start");
        Support.UseServer(Url);
    }

    public int Count(string prefix) { lock (Log) return Log.Count(l => l.StartsWith(prefix)); }

    /// <summary>The last code the server mailed to an address.</summary>
    public string CodeFor(string email) =>
        File.ReadAllLines(MailLog).Last(l => l.StartsWith($"mail to {email}:")).Split(' ').Last();

    public void Dispose()
    {
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.WaitForExit(5000);
    }
}
