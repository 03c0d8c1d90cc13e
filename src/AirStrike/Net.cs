/*
 * Carries strikes and helicopter fire between clients over two routed RPCs, which Register hooks
 * up. Call stores the strike's seed and broadcasts the strike. RPC_Call then starts StrikeRunner
 * on each receiving client, skipping it when there is no local player or, for another player's
 * strike, when the target lies beyond SimulateDistance. SendFire and RPC_Fire carry one fire event
 * to a ValkyrieRunner found by strike id.
 */
using UnityEngine;

namespace AirStrike;

internal static class Net
{
    private const string CallRpc = "AirStrike_Call";
    private const string FireRpc = "AirStrike_Fire";

    // Чтобы игроки за пределами этой дистанции не видели самолётов и не слышали звука.
    private const float SimulateDistance = 2000f;

    /// <summary>
    /// Seed of this client's last call; an incoming strike with a matching seed is marked as own,
    /// and the field then resets to 0.
    /// </summary>
    private static int s_pendingSeed;

    public static void Register()
    {
        ZRoutedRpc.instance?.Register<ZPackage>(CallRpc, RPC_Call);
        ZRoutedRpc.instance?.Register<ZPackage>(FireRpc, RPC_Fire);
    }

    public static void Call(StrikeData data)
    {
        s_pendingSeed = data.Seed;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, CallRpc, data.Write());
    }

    private static void RPC_Call(long sender, ZPackage pkg)
    {
        var data = StrikeData.Read(pkg);
        if (data == null) return;

        var own = data.Seed == s_pendingSeed;
        if (own) s_pendingSeed = 0;

        var hero = Player.m_localPlayer;
        if (!hero) return;
        if (!own && Vector3.Distance(hero.transform.position, data.Target) > SimulateDistance) return;

        StrikeRunner.Begin(data, own);
    }

    public static void SendFire(int strike, int heli, int kind, int side, ZDOID target, Vector3 point,
        int rounds, int seed, float hitChance, float delay)
    {
        // Writes must stay in the order RPC_Fire reads them, with the strike id first so the
        // runner lookup can stop early; side travels as an int, where 1 means true.
        var pkg = new ZPackage();
        pkg.Write(strike);
        pkg.Write(heli);
        pkg.Write(kind);
        pkg.Write(side);
        pkg.Write(target);
        pkg.Write(point);
        pkg.Write(rounds);
        pkg.Write(seed);
        pkg.Write(hitChance);
        pkg.Write(delay);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, FireRpc, pkg);
    }

    private static void RPC_Fire(long sender, ZPackage p)
    {
        var runner = ValkyrieRunner.Find(p.ReadInt());
        if (!runner) return;

        var heli = p.ReadInt();
        var kind = p.ReadInt();
        var side = p.ReadInt() == 1;
        var target = p.ReadZDOID();
        var point = p.ReadVector3();
        var rounds = p.ReadInt();
        var seed = p.ReadInt();
        var hitChance = p.ReadSingle();
        var delay = p.ReadSingle();

        runner.PlayFire(heli, kind, side, target, point, rounds, seed, hitChance, delay);
    }
}
