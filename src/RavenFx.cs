/*
 * Plays the game's own effect prefabs by name and shares them with players nearby. Prefab looks a
 * name up in ZNetScene, then in an index of loaded root objects that is built once. It caches
 * every result, misses included, until Forget clears it. Play and PlayStretched spawn only prefabs
 * without a ZNetView and schedule their removal, and Stretch slows their sound and lengthens their
 * life. Broadcast plays locally and sends the player's name and position, which Register's handler
 * resolves back to a nearby player before playing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The game's own effects, resolved by name from the loaded world,
    /// so no prefab of the game's is redistributed. A name that is
    /// gone from the game plays nothing and says so once. Effects are
    /// shared only with players close by.
    /// </summary>
    internal static class RavenFx
    {
        /// <summary>
        /// Loaded root objects by name, built on the first ZNetScene miss; the first object found
        /// with a given name is kept.
        /// </summary>
        private static Dictionary<string, GameObject> _loaded;
        /// <summary>
        /// Metres from the local player within which a received effect is played.
        /// </summary>
        private const float HearRange = 100f;
        internal static void Register(string rpc, Action<Player> play)
        {
            // Each received call is turned back into a Player by Sender, and a call that resolves
            // to no one is dropped.
            ZRoutedRpc.instance.Register(rpc, (long sender, ZPackage pkg) =>
            {
                Player p = Sender(sender, pkg);
                if (p != null) play(p);
            });
        }
        internal static void Broadcast(string rpc, Player p, Action<Player> play)
        {
            // The sender plays its own effect at once; the call only reaches others, since Sender
            // ignores this session's own calls.
            play(p);
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, pkg);
        }
        private static Player Sender(long sender, ZPackage pkg)
        {
            // Read in the order Broadcast writes them: the name, then the position.
            string name = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            Player mine = Player.m_localPlayer;
            // A call from this same session returns null, so the sender does not play the effect a
            // second time.
            if (mine == null || sender == ZDOMan.GetSessionID()) return null;
            if (Vector3.Distance(mine.transform.position, at) > HearRange) return null;
            // Players are matched by display name, and the first other player with that name is
            // used.
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o != null && o != mine && o.GetPlayerName() == name) return o;
            }
            return null;
        }

        // The highest unnamed layer from 31 down to 8; -1 when none is free.
        internal static int FreeLayer()
        {
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            return -1;
        }
        private static readonly Dictionary<string, GameObject> Found
            = new Dictionary<string, GameObject>();

        /// <summary>
        /// Found in the game's world as it has come to be: a name
        /// that does not exist is said and not looked up again.
        /// </summary>
        internal static GameObject Prefab(string name)
        {
            GameObject p;
            // A cached null also returns here, so a missing name is logged once and not searched
            // for again until Forget.
            if (Found.TryGetValue(name, out p)) return p;
            p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (p == null)
            {
                if (_loaded == null)
                {
                    _loaded = new Dictionary<string, GameObject>();
                    // FindObjectsOfTypeAll also returns loaded assets that are not in a scene, so
                    // prefabs that ZNetScene does not list can still be found.
                    foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
                        if (o != null && o.transform.parent == null && !_loaded.ContainsKey(o.name))
                            _loaded[o.name] = o;
                }
                _loaded.TryGetValue(name, out p);
                if (p == null && Plugin.Instance != null) Plugin.Instance.Log("Effect not found in the game: " + name);
            }
            // Stored even when null, which is what stops repeated searches and log lines for a
            // missing name.
            Found[name] = p;
            return p;
        }

        internal static void Stretch(GameObject made, float stretch)
        {
            if (made == null) return;
            // Removing TimedDestruction leaves the object's lifetime to the Destroy below, which
            // is sized for the slowed sound.
            foreach (TimedDestruction td in made.GetComponentsInChildren<TimedDestruction>(true))
                UnityEngine.Object.DestroyImmediate(td);
            // Stretch 2 gives a step of 0.5, so a 1.5 s clip plays for 3 s and the object lives
            // 3.5 s; stretch is floored at 0.1, which caps the step at 10.
            float step = 1f / Mathf.Max(0.1f, stretch);
            float life = 2f;
            foreach (AudioSource a in made.GetComponentsInChildren<AudioSource>(true))
            {
                ZSFX z = a.GetComponent<ZSFX>();
                // Where a ZSFX is present the step goes to its pitch modifier; otherwise the
                // source's own pitch is scaled.
                if (z != null) z.SetPitchModifier(step);
                else a.pitch *= step;
                if (a.clip != null) life = Mathf.Max(life, a.clip.length * stretch + 0.5f);
            }
            foreach (ParticleSystem ps in made.GetComponentsInChildren<ParticleSystem>(true))
                life = Mathf.Max(life, ps.main.duration + ps.main.startLifetime.constantMax + 0.5f);
            UnityEngine.Object.Destroy(made, life);
        }

        internal static bool PlayStretched(string name, Vector3 at, float stretch)
        {
            return PlayStretched(Prefab(name), at, stretch) != null;
        }

        internal static GameObject PlayStretched(string name, Vector3 at, float stretch, float louder)
        {
            GameObject made = PlayStretched(Prefab(name), at, stretch);
            // A louder of 1 or less, within a small tolerance, leaves the volume as it was made.
            if (made == null || louder <= 1.001f) return made;
            // Within full volume the louder goes to the sound's own
            // volume; past it, an extra source carries the rest.
            float step = 1f / Mathf.Max(0.1f, stretch);
            foreach (AudioSource a in made.GetComponentsInChildren<AudioSource>(true))
            {
                if (a.clip == null) continue;
                ZSFX z = a.GetComponent<ZSFX>();
                // Volume 0.6 and louder 1.5 give 0.9, which one source carries; louder 2.5 gives
                // 1.5, so the source goes to full and an extra source plays the remaining 0.5.
                float gain = a.volume * louder;
                if (gain <= 1f)
                {
                    if (z != null) z.SetVolumeModifier(louder);
                    else a.volume = gain;
                    continue;
                }
                // With a ZSFX present the source's volume is left as it is, and only the extra
                // source adds loudness.
                if (z == null) a.volume = 1f;
                AudioSource extra = a.gameObject.AddComponent<AudioSource>();
                extra.clip = a.clip;
                extra.outputAudioMixerGroup = a.outputAudioMixerGroup;
                extra.spatialBlend = a.spatialBlend;
                extra.rolloffMode = a.rolloffMode;
                extra.minDistance = a.minDistance;
                extra.maxDistance = a.maxDistance;
                // Without a ZSFX the source's pitch already carries the step from Stretch; with
                // one, the step is multiplied in here.
                extra.pitch = z != null ? a.pitch * step : a.pitch;
                extra.volume = Mathf.Clamp01(gain - 1f);
                extra.loop = false;
                // Starting at the source's current time keeps the two sources playing in step.
                extra.time = a.time;
                extra.Play();
            }
            return made;
        }

        internal static GameObject PlayStretched(GameObject prefab, Vector3 at, float stretch)
        {
            try
            {
                // Prefabs with a ZNetView are refused, so no networked object is spawned by an
                // effect.
                if (prefab == null || prefab.GetComponent<ZNetView>() != null) return null;
                GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                made.SetActive(true);
                Stretch(made, stretch);
                return made;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Effect " + prefab.name + " failed: " + e.Message);
                return null;
            }
        }
        internal static bool Play(string name, Vector3 at, Quaternion rot)
        {
            try
            {
                GameObject prefab = Prefab(name);
                if (prefab == null || prefab.GetComponent<ZNetView>() != null) return false;
                GameObject made = UnityEngine.Object.Instantiate(prefab, at, rot);
                made.SetActive(true);
                // A prefab's own TimedDestruction is kept; otherwise the object lives for its
                // longest clip plus half a second, and at least 4 s.
                if (made.GetComponent<TimedDestruction>() == null)
                {
                    float life = 4f;
                    foreach (AudioSource a in made.GetComponentsInChildren<AudioSource>(true))
                        if (a.clip != null) life = Mathf.Max(life, a.clip.length + 0.5f);
                    UnityEngine.Object.Destroy(made, life);
                }
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Effect " + name + " failed: " + e.Message);
                return false;
            }
        }

        internal static void Forget()
        {
            // Clears found names and the loaded index together, misses included, so every name is
            // looked up afresh.
            Found.Clear();
            _loaded = null;
        }

        internal static void Warm()
        {
            string[] names = { "sfx_raven_flap", "sfx_raven_kaw", "vfx_offering", "sfx_offering",
                "sfx_levelup", "vfx_skilllevelup", "fx_bossstone_attach", "sfx_bossstone_attach_done",
                "sfx_metalgate_close", "sfx_weapons_nature_impact" };
            // Resolving each name now spares the first play a search and logs any missing name
            // early.
            foreach (string name in names) Prefab(name);
        }

        internal static T Template<T>(ref T cache, string name) where T : StatusEffect
        {
            // Created once per cache field; HideAndDontSave keeps the instance out of the scene,
            // out of saving and out of unloading of unused assets.
            if (cache == null)
            {
                cache = ScriptableObject.CreateInstance<T>();
                cache.name = name;
                cache.hideFlags = HideFlags.HideAndDontSave;
            }
            return cache;
        }

        internal static Material[] OwnMaterials(Renderer r)
        {
            // Renderer.materials hands back instanced copies; they are given to the OwnedMaterials
            // component on the renderer's object, which is added when it is absent.
            Material[] own = r.materials;
            OwnedMaterials t = r.gameObject.GetComponent<OwnedMaterials>();
            if (t == null) t = r.gameObject.AddComponent<OwnedMaterials>();
            t.Add(own);
            return own;
        }
    }
}
