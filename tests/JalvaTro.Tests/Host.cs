using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaTro.Tests;

/// <summary>Runs the host example as a user would, writes its commands and reads what it shows.</summary>
sealed class Host : IDisposable
{
    readonly Process _process;
    readonly BlockingCollection<string> _lines = new();
    public readonly List<string> Seen = new();
    public readonly string DataDir;

    public Host(params string[] args) : this(args, NewDataDir()) { }

    /// <summary>Starts the host on a data folder that an earlier run used.</summary>
    public static Host InData(string dataDir, params string[] args) => new(args, dataDir);

    Host(string[] args, string dataDir)
    {
        DataDir = dataDir;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "JalvaTro.dll"), "--data", dataDir }.Concat(args))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is null) _lines.CompleteAdding(); else _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    public static string NewDataDir() => Directory.CreateTempSubdirectory("jalvatro-test-").FullName;

    public Host Send(string command)
    {
        _process.StandardInput.WriteLine(command);
        return this;
    }

    /// <summary>Reads on to the next line that starts with the text, and returns it.</summary>
    public string Expect(string start, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (_lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
        {
            Seen.Add(line);
            if (line.StartsWith(start)) return line;
        }
        throw new Xunit.Sdk.XunitException($"no line starting with '{start}'; the host showed:\n{string.Join("\n", Seen)}");
    }

    /// <summary>The lines shown within the time given.</summary>
    public List<string> During(int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        var lines = new List<string>();
        while (_lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            lines.Add(line);
        Seen.AddRange(lines);
        return lines;
    }

    public bool Exited(int seconds = 10) => _process.WaitForExit(seconds * 1000);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}

/// <summary>
/// The portal served on this machine: HTTPS on 127.0.0.1:443, which /etc/hosts names portal.example,
/// with the certificate that tests/setup-portal made and had the system trust.
/// </summary>
sealed class Portal : IDisposable
{
    public const string LaunchUrl = "https://portal.example/hr/thumb-kiosk?_ixApp=1.5.7";
    readonly WebApplication _app;

    public Portal(RequestDelegate handler, X509Certificate2? certificate = null)
    {
        certificate ??= X509CertificateLoader.LoadPkcs12FromFile("/etc/jalvatro-test/portal.pfx", "");
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
        _app = builder.Build();
        _app.Run(handler);
        _app.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>Answers each path with a page, and anything else with 404.</summary>
    public static Portal Pages(params string[] paths) => new(context =>
    {
        if (!paths.Contains(context.Request.Path.Value)) context.Response.StatusCode = 404;
        return context.Response.WriteAsync("<html><body>portal</body></html>");
    });

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}
