/*
 * Harmony patches that tie the mod into the game. The ZNetScene and ObjectDB postfixes register
 * the mod's prefabs, and the Game.Start postfix registers the RPCs and reloads sounds. Using the
 * horn starts aiming in place of normal item use, and the local player's attack and block inputs
 * are cleared while aiming. Hit, cinder and burn checks are adjusted for strike effects, and game
 * music is muted while strike music plays.
 */
using HarmonyLib;
using UnityEngine;

namespace AirStrike;

internal static class Patches
{
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class ZNetScene_Awake
    {
        private static void Postfix(ZNetScene __instance) => Prefabs.RegisterInScene(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class ObjectDB_Awake
    {
        private static void Postfix(ObjectDB __instance) => Prefabs.RegisterInObjectDB(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class ObjectDB_CopyOtherDB
    {
        /// <summary>
        /// Registration runs again after the database is refilled from another one.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => Prefabs.RegisterInObjectDB(__instance);
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static class Game_Start
    {
        private static void Postfix()
        {
            Net.Register();
            Plugin.ReloadSounds();
        }
    }

    // Использование рога переводит в прицеливание.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    private static class Humanoid_UseItem
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Other items fall through to the game. The horn is matched by its shared name token,
            // and any humanoid using it skips the original method, though only the local player
            // starts aiming.
            if (item == null || item.m_shared.m_name != "$item_airstrike_horn") return true;
            if (__instance == Player.m_localPlayer) Aim.Begin();
            return false;
        }
    }

    // Любую реакцию героя — атаку, блок, удержания — глушим, пока целится. Ходьба и поворот остаются.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class Player_SetControls
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            if (!Aim.Active || __instance != Player.m_localPlayer) return;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        }
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.ShouldHit))]
    private static class Aoe_ShouldHit
    {
        private static void Postfix(Aoe __instance, Collider collider, ref bool __result)
        {
            // Only narrows: a rejected hit stays rejected, and Aoes without StrikeAoe are left
            // alone. Tagged ones spare non-enemy characters in enemies-only mode, players when
            // DamagePlayers is off, and warded WearNTear objects when ProtectWards is on.
            if (!__result) return;
            var tag = __instance.GetComponent<StrikeAoe>();
            if (!tag) return;

            var hit = Projectile.FindHitObject(collider);
            if (!hit) return;

            var ch = hit.GetComponent<Character>();
            if (tag.EnemiesOnly && ch && !ValkyrieRunner.IsEnemy(ch)) { __result = false; return; }
            if (!Cfg.DamagePlayers && hit.GetComponent<Player>()) { __result = false; return; }
            if (Cfg.ProtectWards && hit.GetComponent<WearNTear>() && Wards.Inside(hit.transform.position))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(CinderSpawner), nameof(CinderSpawner.CanSpawnCinder),
        new[] { typeof(Transform), typeof(Heightmap.Biome) },
        new[] { ArgumentType.Normal, ArgumentType.Ref })]
    private static class CinderSpawner_CanSpawnCinder
    {
        private static void Postfix(Transform transform, ref bool __result)
        {
            // Only widens: inside a strike fire zone, cinders may spawn where the game refused
            // them, as long as FireSpread is on.
            if (!__result && Cfg.FireSpread && transform && FireZones.Contains(transform.position))
                __result = true;
        }
    }

    // Под вардом огонь удара не горит.
    [HarmonyPatch(typeof(Cinder), nameof(Cinder.CanBurn))]
    private static class Cinder_CanBurn
    {
        private static bool Prefix(Vector3 point, ref bool isTerrain, ref bool __result)
        {
            // Outside a warded fire-zone point the original check runs; inside one, the result is
            // forced to false, isTerrain is cleared and the original is skipped.
            if (!Cfg.ProtectWards || !FireZones.Contains(point) || !Wards.Inside(point)) return true;
            isTerrain = false;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Field accessor for the private music source, built once.
    /// </summary>
    private static readonly AccessTools.FieldRef<MusicMan, AudioSource> s_musicSource =
        AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");

    // Пока играет музыка удара, стандартная музыка заглушена.
    [HarmonyPatch(typeof(MusicMan), nameof(MusicMan.UpdateMusic))]
    private static class MusicMan_UpdateMusic
    {
        private static void Postfix(MusicMan __instance)
        {
            // As a postfix, it overrides whatever volume UpdateMusic set, on every update while
            // strike music plays.
            if (!Sounds.MusicPlaying) return;
            var src = s_musicSource(__instance);
            if (src) src.volume = 0f;
        }
    }
}
