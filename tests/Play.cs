/*
 * Shared steps for the tests: each test starts a fresh game as the example host does (plug-ins
 * through the Chainloader, then the main menu) in a folder of its own, and drives it with frames,
 * keys and clicks on what OnGUI drew.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using BepInEx;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "mods-tests-" + Environment.ProcessId);
    public static StringWriter Log;

    /// <summary>
    /// Downloads go to a closed port on this machine, so they fail here and never leave it.
    /// </summary>
    static Play() => HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9");

    /// <summary>
    /// Quits the running game and starts it again; the plug-in folder and PlayerPrefs are wiped
    /// unless kept, and the given cache images are put in place first.
    /// </summary>
    public static void Start(bool keepFiles = false, params string[] cachedImages)
    {
        GameHost.Reset();
        new Harmony("tests").UnpatchAll("Zenritec.furniture_presets");
        ItemList.Items.Clear();
        if (!keepFiles && Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Paths.PluginPath = Path.Combine(Folder, "plugins");
        PlayerPrefs.FilePath = Path.Combine(Folder, "prefs.txt");
        Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "DiscordInviteMod"));
        foreach (string image in cachedImages) File.Copy("blank.png", Path.Combine(Paths.PluginPath, "DiscordInviteMod", image), true);
        Log = new StringWriter();
        Console.SetOut(Log);
        ExampleHost.StartMods();
        ExampleHost.BuildMenu();
        GameHost.Frame();
    }

    public static DrawnControl Drawn(string text) => GameHost.Drawn.LastOrDefault(control => control.Text == text);

    public static void Click(string text)
    {
        GameHost.Click(Drawn(text).Rect.center);
        GameHost.Frame();
    }

    public static void Key(KeyCode key)
    {
        GameHost.Key(key);
        GameHost.Frame();
    }
}
