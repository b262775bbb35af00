using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ElriRio.Example;

/// <summary>
/// The start: `example [--root folder] [--without Plugin.dll]...`. The game's folders go under
/// root (by default Game/ next to this program), and the plugins named after --without are left
/// out of the plugin folder.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Game");
        var without = args.Where((a, i) => i > 0 && args[i - 1] == "--without").ToArray();
        var rootAt = Array.IndexOf(args, "--root");
        if (rootAt >= 0 && rootAt + 1 < args.Length) root = args[rootAt + 1];

        Host.Start(root, without);
        // A few seconds of frames, so what the plugin loads over several frames finishes.
        Engine.Run(3f);
    }
}
