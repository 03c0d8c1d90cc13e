/*
 * Covers the rules that the jobs depend on, outside a full strike: cooldown stamps, the strike
 * package format, the damage filter, where craters may form, fire-zone expiry and ward checks, and
 * enemy selection. Some tests call Effects or StrikeRunner directly with hand-built data, or
 * change global world state such as the liquid level or the world generator, and then put it back.
 */
using System.Globalization;
using System.Linq;
using AirStrike;
using UnityEngine;
using Xunit;

namespace AirStrike.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests : WorldTest
{
    private static readonly Vector3 Target = new Vector3(0f, 0f, 60f);

    [Fact]
    public void Cooldown_StampFromBeforeARestartCountsAsNone()
    {
        // A stamp 10000 s later than the current game time is what a game clock left after a
        // restart produces, and it must not block the call.
        var later = ZNet.instance.GetTimeSeconds() + 10000;
        Player.m_localPlayer.m_customData["AirStrike_LastCall"] = later.ToString(CultureInfo.InvariantCulture);
        Call(Target);
        Assert.Single(Object.FindObjectsOfType<StrikeRunner>());
        // With a cooldown of zero, an immediate second call also starts a runner.
        Set("Horn", "CooldownSeconds", 0f);
        Run(0.1f);
        Call(Target);                                                             // no cooldown at all
        Assert.Equal(2, Object.FindObjectsOfType<StrikeRunner>().Length);
    }

    [Fact]
    public void StrikePackage_ReadBackAsWrittenOtherVersionDropped()
    {
        var data = StrikeData.FromConfig(Target, Vector3.forward, StrikeMode.Valkyries, "Viking");
        var back = StrikeData.Read(new ZPackage(data.Write().GetArray()));
        Assert.Equal((data.Target, data.Mode, data.Length, data.Width, data.Count, data.Duration, data.Seed, data.Caller),
            (back.Target, back.Mode, back.Length, back.Width, back.Count, back.Duration, back.Seed, back.Caller));
        // A package that holds only the integer 1, with nothing else, is read as a different
        // format version and gives null.
        var old = new ZPackage();
        old.Write(1);
        Assert.Null(StrikeData.Read(new ZPackage(old.GetArray())));
    }

    [Fact]
    public void ShouldHit_RocketsHitEnemiesOnlyWardsProtectOnlyWhenSet()
    {
        var enemy = World.SpawnCharacter("Greyling", Target, 1000f, Character.Faction.ForestMonsters);
        // The tame wolf has a hostile faction but is tamed, so rockets spare it.
        var tamed = World.SpawnCharacter("Wolf", Target + Vector3.right, 1000f, Character.Faction.ForestMonsters, true);
        Player.m_localPlayer.transform.position = Target + Vector3.left;
        Effects.RocketBlast(Target);
        Run(0.2f);
        Assert.True(enemy.m_health < 1000f);
        Assert.Equal(1000f, tamed.m_health);
        // The player stands 1 m from the blast and keeps full health.
        Assert.Equal(Player.m_localPlayer.GetMaxHealth(), Player.m_localPlayer.m_health);

        // With ward protection switched off, a bomb damages a wall inside a ward.
        Set("Damage", "ProtectWardedAreas", false);
        var ward = new Vector3(50f, 0f, 0f);
        World.SpawnWard(ward, 10f);
        var wall = World.SpawnPiece("woodwall", ward, 400f);
        Effects.Explode(ward, true);
        Run(0.2f);
        Assert.True(wall.m_health < 400f);
    }

    [Fact]
    public void Craters_NotInLiquidNoBuildAreasOrUnderWards()
    {
        var count = TerrainOp.s_applied.Count;
        // The no-build area and the ward are each 100 m from the origin, and each is checked
        // without a crater forming.
        World.AddNoBuildArea(new Vector3(100f, 0f, 0f), 20f);
        Effects.Explode(new Vector3(100f, 0f, 0f), true);
        World.SpawnWard(new Vector3(-100f, 0f, 0f), 10f);
        // The blast is 12 m from the centre of a 10 m ward, but the crater's rim still reaches
        // inside it, so no crater is made.
        Effects.Explode(new Vector3(-100f, 0f, 12f), true);                       // the crater's rim reaches the ward
        Effects.RocketBlast(new Vector3(-100f, 0f, 0f));
        Run(0.1f);
        Assert.Equal(count, TerrainOp.s_applied.Count);
        Effects.Explode(new Vector3(0f, 0f, 200f), true);
        Effects.RocketBlast(new Vector3(0f, 0f, 200f));
        Run(0.1f);
        // Only the two blasts on open ground leave craters.
        Assert.Equal(count + 2, TerrainOp.s_applied.Count);
        // Raising the liquid level above ground height puts every point under water, so neither
        // rockets nor bombs leave craters.
        Floating.s_liquidLevel = 1f;
        try
        {
            Effects.RocketBlast(new Vector3(0f, 0f, 300f));
            Call(Target);
            Run(Cfg.Arrival + 8f);
            Assert.Equal(count + 2, TerrainOp.s_applied.Count);                   // bombs landed in water
        }
        finally { Floating.s_liquidLevel = -10000f; }
    }

    [Fact]
    public void FireZones_ExpireAndWardsBlockBurning()
    {
        Set("Napalm", "FireSpreadSeconds", 10f);
        var far = new Vector3(500f, 0f, 500f);                                   // away from other tests' zones
        var data = StrikeData.FromConfig(far, Vector3.forward, StrikeMode.Napalm, "Viking");
        FireZones.Add(data, 5f);
        // This point lies 1 m inside the zone's edge, which is the half width plus the spread
        // margin; 2 m further out it is 1 m outside.
        var edge = far + new Vector3(Cfg.NapalmWidth / 2f + Cfg.FireSpreadMargin - 1f, 0f, 0f);
        Assert.True(FireZones.Contains(edge));
        Assert.False(FireZones.Contains(edge + new Vector3(2f, 0f, 0f)));
        World.SpawnWard(edge, 5f);
        var piece = World.SpawnPiece("woodwall", edge, 400f);
        // A ward 5 m from the point stops that piece from burning.
        Assert.False(Cinder.CanBurn(piece.GetComponent<Collider>(), edge, out _));
        // The optional extra margin widens the ward check: a point 7 m away lies within 5 + 3 m
        // but not within 5 m.
        Assert.True(Wards.Inside(edge + new Vector3(7f, 0f, 0f), 3f));
        Assert.False(Wards.Inside(edge + new Vector3(7f, 0f, 0f)));
        Run(16f);
        // After sixteen seconds the zone has expired.
        Assert.False(FireZones.Contains(edge));
        // After the zone expires, the same piece under the ward reports that it can burn again.
        Assert.True(Cinder.CanBurn(piece.GetComponent<Collider>(), edge, out _));
    }

    [Fact]
    public void IsEnemy_LivingUntamedHostileNonPlayers()
    {
        Assert.True(ValkyrieRunner.IsEnemy(World.SpawnCharacter("Troll", Target, 100f, Character.Faction.ForestMonsters)));
        Assert.False(ValkyrieRunner.IsEnemy(World.SpawnCharacter("Deer", Target, 100f, Character.Faction.AnimalsVeg)));
        Assert.False(ValkyrieRunner.IsEnemy(World.SpawnCharacter("Wolf", Target, 100f, Character.Faction.MountainMonsters, true)));
        // A creature with zero health does not count as an enemy, whatever its faction.
        Assert.False(ValkyrieRunner.IsEnemy(World.SpawnCharacter("Dead", Target, 0f, Character.Faction.Undead)));
        Assert.False(ValkyrieRunner.IsEnemy(World.SpawnPlayer("Ragnar", Target)));
    }

    [Fact]
    public void Helicopters_SameSeedSamePathsHeldAtTheirAltitudeWithoutTerrain()
    {
        // Without a world generator there is no terrain height to avoid, so the altitude bound
        // below is measured from the target.
        WorldGenerator.instance = null;                                          // no terrain height to keep clear of
        var data = StrikeData.FromConfig(Target, new Vector3(0.6f, 0f, 0.8f), StrikeMode.Valkyries, "Viking");
        StrikeRunner.Begin(data, false);
        // The same data is started twice, so both squadrons use the same seed.
        StrikeRunner.Begin(data, false);
        Run(Cfg.HeliArrival + 3f);
        var helis = Object.FindObjectsOfType<Transform>().Where(t => t.name == "AirStrike_Helicopter").ToArray();
        Assert.Equal(2 * data.Count, helis.Length);
        var positions = helis.Select(h => h.position.ToString()).ToList();
        // Helicopters with the same seed end up at identical positions, so the distinct positions
        // number exactly one squadron.
        Assert.Equal(data.Count, positions.Distinct().Count());
        // Each helicopter stays between the target's height and its altitude plus 12 m.
        Assert.All(helis, h => Assert.InRange(h.position.y, Target.y, Target.y + Cfg.HeliAltitude + 12f));
    }
}
