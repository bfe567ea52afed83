using System.Net;
using System.Net.Sockets;
using CarbunclePartner.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CarbunclePartner.Tests;

/// <summary>Runs the stand-in host on a fresh config folder, as a user would type commands into it.</summary>
internal sealed class HostRun : IDisposable
{
    private readonly StringWriter output = new();

    public HostRun(string? config = null)
    {
        Config = config ?? NewConfig();
        Host = new GameHost(Config, output);
    }

    public string Config { get; }
    public GameHost Host { get; }
    public string PluginDir => Path.Combine(Config, "CarbunclePartner");

    /// <summary>A fresh config folder; with settings (JSON properties), the plug-in's settings file holds them.</summary>
    public static string NewConfig(string? settings = null)
    {
        var config = Directory.CreateTempSubdirectory("carpart").FullName;
        if (settings != null)
            File.WriteAllText(Path.Combine(config, "CarbunclePartner.json"),
                $$"""{"$type":"CarbunclePartner.Configuration, CarbunclePartner",{{settings}}}""");
        return config;
    }

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] commands)
    {
        output.GetStringBuilder().Clear();
        foreach (var command in commands)
            Host.Execute(command);
        return output.ToString();
    }

    /// <summary>The fish names of the table in the last frame drawn, top to bottom.</summary>
    public static List<string> Rows(string printed)
    {
        var frame = printed[printed.LastIndexOf("Fish | Patch", StringComparison.Ordinal)..];
        return frame.Split('\n').Skip(1).TakeWhile(l => l.Contains(" | ")).Select(l => l.Split(" | ")[0]).ToList();
    }

    public void Dispose() => Host.Dispose();
}

/// <summary>Serves stubs/DataServer over HTTP on a loopback port, as `python3 -m http.server` would.</summary>
internal sealed class DataServer : IDisposable
{
    private readonly HttpListener listener = new();

    public DataServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = Path.Combine(AppContext.BaseDirectory, "DataServer", context.Request.Url!.AbsolutePath.TrimStart('/'));
                context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                if (File.Exists(path))
                    await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => listener.Close();
}
