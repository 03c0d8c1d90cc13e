using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AirStrike;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AirStrike.Tests;

/// <summary>
/// The plug-in is loaded once per test process, as the loader does; each test starts the game
/// stand-in's world with every setting at its default, and stops it at the end.
/// </summary>
public abstract class WorldTest : IDisposable
{
    public static BaseUnityPlugin Plugin { get; private set; }
    protected readonly StringWriter Output = new StringWriter();

    protected WorldTest(bool start = true)
    {
        System.Console.SetOut(TextWriter.Synchronized(Output));
        if (Plugin == null) Plugin = Chainloader.Load(typeof(AirStrike.Plugin).Assembly);
        foreach (var entry in Plugin.Config.Entries) entry.BoxedValue = entry.DefaultValue;
        if (Aim.Active) Aim.Cancel();
        typeof(Aim).GetField("s_mode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .SetValue(null, StrikeMode.Bombs);
        if (start) Start(World.Mode.Single, 0);
    }

    protected static void Start(World.Mode mode, int port)
    {
        World.Start(mode, port);
        Run(0.1f);
    }

    protected static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public virtual void Dispose() => World.Stop();

    protected static ConfigEntryBase Entry(string section, string key) =>
        Plugin.Config.Entries.First(e => e.Definition.Section == section && e.Definition.Key == key);

    protected static void Set(string section, string key, object value) => Entry(section, key).BoxedValue = value;

    /// <summary>Runs the game for the given seconds of game time at 30 frames a second.</summary>
    protected static void Run(float seconds)
    {
        for (var t = 0f; t < seconds; t += 1f / 30f) Engine.Step(1f / 30f);
    }

    /// <summary>Waits in real time, running this process's game meanwhile, until done is true.</summary>
    internal static bool Until(Func<bool> done, float seconds = 20f)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            if (Player.m_localPlayer) Engine.Step(1f / 30f);
            Thread.Sleep(30);
        }
        return done();
    }

    protected static void Look(Vector3 point)
    {
        var cam = GameCamera.instance.transform;
        cam.position = Player.m_localPlayer.transform.position + Vector3.up * 2f;
        cam.rotation = Quaternion.LookRotation(point - cam.position);
    }

    protected static void Horn()
    {
        var p = Player.m_localPlayer;
        p.UseItem(p.m_inventory.First(i => i.m_shared.m_name == Prefabs.HornToken), false);
        Run(0.1f);
    }

    protected static void Click(int button)
    {
        ZInput.Click(button);
        Run(0.05f);
    }

    /// <summary>Aims at the point in the given mode and calls the strike.</summary>
    protected static void Call(Vector3 point, int modeKeyPresses = 0)
    {
        Look(point);
        Horn();
        for (var i = 0; i < modeKeyPresses; i++) { ZInput.PressKey(Cfg.ModeKey); Run(0.05f); }
        Click(0);
    }

    protected string Printed => Output.ToString();
}

/// <summary>The example program as another peer, driven through its standard input.</summary>
public sealed class Peer : IDisposable
{
    private readonly Process m_process;
    private readonly System.Text.StringBuilder m_out = new System.Text.StringBuilder();

    public static readonly string Dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../example/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0/Example.dll"));

    public Peer(string args, string workDir = null)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{Dll}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true,
            WorkingDirectory = workDir ?? Directory.CreateTempSubdirectory("airstrike").FullName,
        };
        m_process = Process.Start(info);
        m_process.OutputDataReceived += (_, e) => { lock (m_out) m_out.AppendLine(e.Data); };
        m_process.BeginOutputReadLine();
    }

    public string Output { get { lock (m_out) return m_out.ToString(); } }

    public void Send(string line) => m_process.StandardInput.WriteLine(line);

    /// <summary>Waits (running this process's game meanwhile) until the peer has printed the text.</summary>
    public bool WaitFor(string text, float seconds = 20f) => WorldTest.Until(() => Output.Contains(text), seconds);

    public void Dispose()
    {
        try { m_process.StandardInput.Close(); m_process.WaitForExit(10000); }
        finally { if (!m_process.HasExited) m_process.Kill(true); }
    }
}
