// Runs the start (example/) as its own process on a game folder and feeds it a player's commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

sealed class Start
{
    readonly Process process;
    readonly List<string> lines = new List<string>();
    int seen;

    public static string NewFolder() => Directory.CreateTempSubdirectory("wanted-").FullName;
    public static string Config(string folder) => Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config")).FullName;
    public static string Settings(string folder) => Path.Combine(Config(folder), "friends.valheim.wantedextensions.cfg");
    public static string Run(string folder, params string[] commands) => new Start(folder).Send(commands).Finish();

    public Start(string folder, bool client = false)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        info.ArgumentList.Add(folder);
        if (client) info.ArgumentList.Add("--client");
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.BeginOutputReadLine();
    }

    public Start Send(params string[] commands)
    {
        foreach (var command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
        return this;
    }

    /// <summary>Waits for the next line that holds the text.</summary>
    public string Until(string text)
    {
        lock (lines)
            while (true)
            {
                for (; seen < lines.Count; seen++) if (lines[seen].Contains(text)) return lines[seen++];
                if (!Monitor.Wait(lines, 60000)) throw new TimeoutException("No line with " + text);
            }
    }

    /// <summary>Ends the input (the plug-in's OnDestroy runs) and gives the whole output.</summary>
    public string Finish()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException("The start did not end."); }
        process.WaitForExit();
        lock (lines) return string.Join("\n", lines);
    }

    /// <summary>What the n-th run of a command printed, up to the next command.</summary>
    public static string After(string output, string command, int occurrence = 0)
    {
        var parts = output.Split("\n> ");
        return parts.Where(p => p == command || p.StartsWith(command + "\n")).Select(p => p.Substring(command.Length).Trim()).ElementAt(occurrence);
    }

    public static int Count(string output, string text) => output.Split(text).Length - 1;
}
