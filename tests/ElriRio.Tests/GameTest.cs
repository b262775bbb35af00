using System;
using System.Diagnostics;
using System.IO;
using ElriRio.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElriRio.Tests;

/// <summary>
/// Loads the plugin once per test run through the chainloader, as the game does (patches apply
/// once per process), and clears each test's scene objects afterwards.
/// </summary>
public abstract class GameTest : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ElriRio.Tests", Environment.ProcessId.ToString());

    static GameTest()
    {
        // A setting edited before the start, which the plugin must read (job 2), kept short so
        // TalnedexGPT's arrival fits in a test.
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "talnedex.elririo.cfg"), "[TalnedexGPT]\nArrivesAfterSeconds = 2\n");
        // Voice lines dropped in the plugin folder before the load (job 8).
        ThemeAndVoiceTests.WriteVoiceLines(Path.Combine(Root, "BepInEx", "plugins", "ElriRio"));
        Host.Start(Root);
    }

    public virtual void Dispose() => Engine.ClearScene();

    /// <summary>Runs the start in a child process with its own game folder and returns what it printed.</summary>
    protected static string Example(Action<string> prepare, params string[] args)
    {
        var root = Path.Combine(Root, "child" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        prepare?.Invoke(root);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        start.ArgumentList.Add("--root");
        start.ArgumentList.Add(root);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
