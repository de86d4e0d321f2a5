using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The ritual's light and sound at the player, shared with every client. On other clients
    // the boss stone bound to the player answers as well, with its own glow where the trophy
    // has one.
    internal static class RitualFx
    {
        /// <summary>
        /// The same name is used to register the handler and to broadcast, so both ends must agree
        /// on it.
        /// </summary>
        private const string Rpc = "RavenWatch_RitualFx";

        /// <summary>
        /// Maps a trophy item name to the boss stone's own activation effect; trophies missing here
        /// get the generic attach effect.
        /// </summary>
        private static readonly Dictionary<string, string> StoneGlow = new Dictionary<string, string>
        {
            { "TrophyEikthyr", "fx_bossstone_activate_Eikthyr" },
            { "TrophyTheElder", "fx_bossstone_activate_TheElder" },
            { "TrophyBonemass", "fx_bossstone_activate_Bonemass" },
            { "TrophyDragonQueen", "fx_bossstone_activate_DragonQueen" },
            { "TrophyGoblinKing", "fx_bossstone_activate_Yagluth" },
        };

        internal static void Register() { RavenFx.Register(Rpc, Spawn); }

        internal static void Play(Player p) { RavenFx.Broadcast(Rpc, p, Spawn); }

        /// <summary>
        /// The ritual of one raven with its trophy: the local player's own stone answers with that
        /// trophy's glow here, then the light and sound go out to everyone. Both ravens share the
        /// same light; the side only tells whose ritual it was.
        /// </summary>
        internal static void Play(Player p, bool munin, string trophy)
        {
            Stone(p, trophy);
            Play(p);
        }

        private static void Spawn(Player p)
        {
            Vector3 over = p.transform.position + Vector3.up * 1.2f;
            RavenFx.Play("vfx_offering", over, p.transform.rotation);
            RavenFx.Play("sfx_offering", over, p.transform.rotation);
            RavenFx.Play("sfx_levelup", over, p.transform.rotation);
            RavenFx.Play("vfx_skilllevelup", p.transform.position, p.transform.rotation);
            RavenFx.Play("sfx_raven_kaw", over, p.transform.rotation);
            // The local player's own stone is handled elsewhere; only remote players trigger their
            // stone here, with no trophy, so the generic attach effect plays.
            if (!object.ReferenceEquals(p, Player.m_localPlayer)) { Stone(p, null); }
        }

        internal static void Stone(Player p, string trophy)
        {
            BossStone stone = Trust.StoneFor(p, trophy);
            if (stone == null) { return; }
            // Effects sit on the item stand when the stone has one, otherwise a metre above the
            // stone.
            Vector3 at = stone.m_itemStand != null
                ? stone.m_itemStand.transform.position
                : stone.transform.position + Vector3.up;
            string glow;
            // Falls back to the generic attach effect when the trophy is unknown or its own glow
            // could not be played.
            if (trophy == null || !StoneGlow.TryGetValue(trophy, out glow) ||
                !RavenFx.Play(glow, stone.transform.position, stone.transform.rotation))
            {
                RavenFx.Play("fx_bossstone_attach", at, stone.transform.rotation);
            }
            RavenFx.Play("sfx_bossstone_attach_done", at, stone.transform.rotation);
        }
    }
}
