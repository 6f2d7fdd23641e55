using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Runs the app as its user does: the host program on the stand-in phone, touch input as lines,
/// the Douban API stand-in as its HTTP proxy, and a fresh isolated store.
/// </summary>
internal static class Phone
{
    internal static readonly DoubanServer Douban = new DoubanServer(Path.Combine(AppContext.BaseDirectory, "catalog.xml"));
    private static readonly int DoubanPort = Douban.Start(0);

    /// <summary>The screens printed, one for each input line; [0] is the start.</summary>
    internal static string[] Run(params string[] input)
    {
        var start = new ProcessStartInfo("dotnet", "Host.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["http_proxy"] = "http://127.0.0.1:" + DoubanPort;
        start.Environment["XDG_DATA_HOME"] = Directory.CreateTempSubdirectory().FullName;
        using (var host = Process.Start(start))
        {
            host.StandardInput.Write(string.Join("\n", input) + "\n");
            host.StandardInput.Close();
            var output = host.StandardOutput.ReadToEndAsync();
            Assert.True(host.WaitForExit(60000), "the app did not end");
            Assert.Equal(0, host.ExitCode);
            return output.Result.Split("\n> ");
        }
    }

    internal static int Requests(string url)
    {
        lock (Douban.Requests)
            return Douban.Requests.Count(r => r.StartsWith(url, StringComparison.Ordinal));
    }
}
