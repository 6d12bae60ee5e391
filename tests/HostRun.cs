using System;
using System.Diagnostics;
using System.IO;

/// <summary>Runs the start (host/) on a script the way the README does and returns what it printed.</summary>
static class HostRun
{
    /// <summary>A config path of its own in a new temporary folder, for runs that share it.</summary>
    public static string NewConfig()
    {
        string dir = Path.Combine(Path.GetTempPath(), "mightguy-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "henry.MightGuy.cfg");
    }

    public static string Run(string script, string config = null)
    {
        string dir = Path.GetDirectoryName(config ?? (config = NewConfig()));
        string path = Path.Combine(dir, "script-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, script);
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MightGuyHost.dll"));
        info.ArgumentList.Add(path);
        info.ArgumentList.Add("--config");
        info.ArgumentList.Add(config);
        using var p = Process.Start(info);
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output + err.Result;
    }
}
