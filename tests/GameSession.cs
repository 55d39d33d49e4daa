using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

// The plug-in and the game hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimBattleRoyale.Tests;

/// <summary>
/// A game folder with the plug-in loaded by the example host and a world started, as a player
/// would run it. Settings given as "Section.Key=value" are written to the config file first.
/// </summary>
public sealed class GameSession : IDisposable
{
    public const string ConfigFile = "BepInEx/config/com.obdeza.ValheimBattleRoyale.cfg";
    readonly string _folder = Path.Combine(Path.GetTempPath(), "br-test-" + Guid.NewGuid().ToString("N"));
    int _mark;

    public GameSession(string[] settings = null, string args = "--server 24560 --id 76561198000000001", bool realTime = false)
    {
        Directory.CreateDirectory(Path.Combine(_folder, "BepInEx", "config"));
        Directory.SetCurrentDirectory(_folder);
        if (settings != null)
            File.WriteAllLines(ConfigFile, settings.SelectMany(s => new[] { "[" + s.Split('.')[0] + "]", s.Substring(s.IndexOf('.') + 1) }));
        Host = new Host(args.Split(' '), realTime);
    }

    public Host Host { get; }
    public string Folder => _folder;
    public Player Player => Player.m_localPlayer;

    /// <summary>
    /// Runs the lines as a player types them, 0.3 s apart (the plug-in takes one control request
    /// per 0.25 s from a sender), and returns what was shown meanwhile.
    /// </summary>
    public string[] Do(params string[] lines)
    {
        foreach (var line in lines) { Host.Execute(line); Host.Run(0.3); }
        return Shown();
    }

    /// <summary>Runs frames until the condition holds, for at most the given seconds of host time.</summary>
    public void Until(Func<bool> condition, double seconds = 20)
    {
        for (double end = Host.Now + seconds; !condition() && Host.Now < end;) Host.Run(0.05);
        Assert.True(condition());
    }

    public string[] Shown()
    {
        var shown = Host.Output.Skip(_mark).ToArray();
        _mark = Host.Output.Count;
        return shown;
    }

    public void Dispose()
    {
        Host.Quit();
        World.Stop();
        Console.s_visible = TextInput.s_visible = Menu.s_active = InventoryGui.s_visible = Minimap.s_inTextInput = false;
        ZInput.VirtualKeyboardOpen = false;
        // A later session starts later on the process clock, past the plug-in's 2 s language cache.
        Time.realtimeSinceStartupAsDouble = Host.Now + 10;
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }
}
