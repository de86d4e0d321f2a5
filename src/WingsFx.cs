/*
 * Plays a one-shot wing burst through RavenFx and keeps a feather trail object for each player
 * whose shared flag is set. Register binds the burst name to SpawnBurst, and Burst broadcasts it
 * for one player. Publish stores whether the player has the Wings status effect into that flag.
 * Tick, limited to twice a second, fades and drops trails whose player is gone, dead or unflagged,
 * then creates trails for flagged living players that lack one; Reset destroys them all at once
 * without fading.
 */
namespace WeldaVex
{
    internal static class WingsFx
    {
        internal const string RpcBurst = "RavenWatch_WingsFx";
        internal const string Sound = "sfx_weapons_nature_impact";

        const string Key = "RavenWatch_Wings";

        /// <summary>
        /// One trail object per player; an entry can hold null when Make failed, and Tick replaces
        /// it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Player, UnityEngine.GameObject> Drawn =
            new System.Collections.Generic.Dictionary<Player, UnityEngine.GameObject>();

        static float _next;

        internal static float SoundStretch = 2f;
        internal static float SoundLouder = 1.3f;

        internal static void Register()
        {
            RavenFx.Register(RpcBurst, SpawnBurst);
        }

        internal static void Burst(Player p)
        {
            RavenFx.Broadcast(RpcBurst, p, SpawnBurst);
        }

        /// <summary>
        /// Errors from the effect calls are logged and swallowed, so a failing sound or particle
        /// does not escape the handler.
        /// </summary>
        static void SpawnBurst(Player p)
        {
            try
            {
                Feathers.Gust(p);
                RavenFx.PlayStretched(Sound, p.transform.position + UnityEngine.Vector3.up * 1.2f,
                    SoundStretch, SoundLouder);
                ScreamFx.Caw(p, 1.3f, 0.7f);
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Wings effect failed: " + ex.Message);
                }
            }
        }

        internal static void Publish(Player p)
        {
            NetFlag.Set(p, Key, p.GetSEMan().HaveStatusEffect(Wings.Hash));
        }

        internal static void Reset()
        {
            foreach (UnityEngine.GameObject go in Drawn.Values)
            {
                if (go != null) { UnityEngine.Object.Destroy(go); }
            }
            Drawn.Clear();
        }

        internal static void Tick()
        {
            // Runs at most once every 0.5 s of game time.
            if (UnityEngine.Time.time < _next) { return; }
            _next = UnityEngine.Time.time + 0.5f;

            // Removals are gathered first, because a Dictionary cannot be changed while it is
            // being enumerated.
            System.Collections.Generic.List<Player> gone = null;
            foreach (System.Collections.Generic.KeyValuePair<Player, UnityEngine.GameObject> kv in Drawn)
            {
                // A destroyed Player compares equal to null in Unity, so its entry is faded and
                // removed too.
                if (kv.Key == null || !Wants(kv.Key))
                {
                    Fade(kv.Value);
                    if (gone == null) { gone = new System.Collections.Generic.List<Player>(); }
                    gone.Add(kv.Key);
                }
            }
            if (gone != null)
            {
                foreach (Player p in gone) { Drawn.Remove(p); }
            }

            UnityEngine.GameObject g;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || !Wants(p)) { continue; }
                // A missing entry, or one whose object was destroyed or never made, gets a new
                // trail; a failed Make stores null, which is retried on the next run.
                if (!Drawn.TryGetValue(p, out g) || g == null)
                {
                    Drawn[p] = Make(p);
                }
            }
        }

        internal static bool On(Player pl)
        {
            return pl != null && Wants(pl);
        }

        static bool Wants(Player pl)
        {
            return !pl.IsDead() && NetFlag.Get(pl, Key);
        }

        static void Fade(UnityEngine.GameObject g)
        {
            if (g == null) { return; }
            WingsStreams s = g.GetComponent<WingsStreams>();
            if (s != null) { s.Stop(); }
            else { UnityEngine.Object.Destroy(g); }
        }

        static UnityEngine.GameObject Make(Player pl)
        {
            try
            {
                UnityEngine.GameObject go = new UnityEngine.GameObject("RavenWatch_WingsTrail");
                go.AddComponent<WingsStreams>().Init(pl);
                return go;
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null) { Plugin.Instance.Log("Wings trail failed: " + ex.Message); }
                return null;
            }
        }
    }
}
