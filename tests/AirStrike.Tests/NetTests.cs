/*
 * Checks the multiplayer behaviour against a second game running as a separate peer process over
 * loopback: host settings pushed to a client, and a strike seen by another player. Each test picks
 * a free port and starts this side's world as host or client itself. The other peer is driven with
 * text commands through Send, and its log output is awaited with WaitFor.
 */
using System.IO;
using System.Linq;
using AirStrike;
using UnityEngine;
using Xunit;

namespace AirStrike.Tests;

/// <summary>The multiplayer jobs, with the example running as the other peer on loopback.</summary>
public class NetTests : WorldTest
{
    /// <summary>
    /// Passing false to the base lets each test start its own world as host or client through
    /// Start.
    /// </summary>
    public NetTests() : base(false) { }

    [Fact]
    public void HostSettings_AppliedWithoutSavingResentAndRestored()
    {
        var port = FreePort();
        using var host = new Peer($"--host {port}");
        Assert.True(host.WaitFor("loaded"), host.Output);
        // The host changes the bomb count in its own settings, and the test waits for the host to
        // log the new value before joining.
        host.Send("set Bombs.BombCount 30");
        Assert.True(host.WaitFor("Bombs.BombCount = 30"), host.Output);

        Start(World.Mode.Client, port);
        // The client takes the host's value once it has joined.
        Assert.True(Until(() => Cfg.BombCount == 30), Printed);
        Assert.True(Entry("Bombs", "BombCount").Description.Tags.OfType<ModCommon.MenuInfo>().Single().LockedByHost());
        // Saving while joined writes the local value of 14 to disk, not the host's 30.
        Plugin.Config.Save();
        Assert.Contains("BombCount = 14", File.ReadAllText(Plugin.Config.ConfigFilePath));

        // A later change on the host is sent again to the client that is already joined.
        host.Send("set Bombs.BombCount 40");
        Assert.True(Until(() => Cfg.BombCount == 40), Printed);

        // A config request that reports version 0.9 makes the host log the version mismatch.
        ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.Info.Metadata.GUID + ".ConfigRequest", "0.9");
        Assert.True(host.WaitFor("runs version 0.9"), host.Output);

        World.Stop();
        // Leaving the server puts the local value back.
        Assert.Equal(14, Cfg.BombCount);
    }

    [Fact]
    public void StrikeSeenByOthers_CalledByMessageAndDamageOnlyOnTheCaller()
    {
        var port = FreePort();
        Start(World.Mode.Host, port);
        // The other peer joins this host under its own player name.
        using var other = new Peer($"--join {port} --name Ragnar");
        Assert.True(other.WaitFor("Ragnar spawned"), other.Output);
        // The other game spawns its own troll at the target; this side spawns a separate one, so
        // the two health values can be compared.
        other.Send("spawn enemy Troll 0 60 5000");
        other.Send("move 0 40");
        other.Send("look 0 60");                                                 // its camera within a rocket's shake range
        var troll = World.SpawnCharacter("Troll", new Vector3(0f, 0f, 60f), 5000f, Character.Faction.ForestMonsters);

        Call(new Vector3(0f, 0f, 60f), 2);
        Assert.True(other.WaitFor("Viking called in an air strike!"), other.Output);
        // Waits on a line that is never printed, simply to let the other game run until the
        // squadron has fought.
        other.WaitFor("never printed", Cfg.HeliArrival + 10f);                  // runs this game while the squadron fights
        Assert.True(troll.m_health < 5000f);
        other.Send("state");
        // The other game's troll keeps full health, which shows that damage is applied only in the
        // caller's game.
        Assert.True(other.WaitFor("creature Troll: 5000 hp"), other.Output);
        Assert.Matches("camera shakes: [1-9]", other.Output);                   // the helicopters' fire played there too
    }

    public override void Dispose()
    {
        // Base teardown is skipped when no local player exists.
        if (Player.m_localPlayer) base.Dispose();
    }
}
