using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Plays Munin's scream on every peer. The sound is chosen once per session, so a later scene
    /// change does not pick it again.
    /// </summary>
    internal static class ScreamFx
    {
        /// <summary>
        /// RPC name shared by all peers. Sender and receivers must register the same string or the
        /// effect never arrives.
        /// </summary>
        internal const string RpcFx = "RavenWatch_ScreamFx";
        private const float ShakeRange = 20f;

        private static GameObject _sound;
        private static EffectList _soundList;
        /// <summary>
        /// Set before the search runs, so a failed search is not repeated and "none found" sticks
        /// for the session.
        /// </summary>
        private static bool _searched;

        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
        }

        internal static void Play(Player p)
        {
            RavenFx.Broadcast(RpcFx, p, Spawn);
        }

        // Which sound Munin lets out: a raven sfx prefab from the game if there is one,
        // else Munin's own idle sound, else any other bird-like sfx, else the drake
        // hatchling's alert. Decided on first use so the log says what was chosen.
        private static void FindSound(Raven munin)
        {
            if (_searched)
            {
                return;
            }
            // Marked as searched up front, so a throw part-way through the search still counts as
            // the one attempt.
            _searched = true;
            List<string> names = new List<string>();
            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    string n = prefab.name.ToLowerInvariant();
                    // Only plain client-side sound prefabs qualify: name prefix "sfx_", no
                    // ZNetView, and at least one AudioSource, inactive children included.
                    if (!n.StartsWith("sfx_") || prefab.GetComponent<ZNetView>() != null ||
                        prefab.GetComponentInChildren<AudioSource>(true) == null)
                    {
                        continue;
                    }
                    if (n.Contains("raven") || n.Contains("crow") || n.Contains("bird"))
                    {
                        names.Add(prefab.name);
                    }
                }
            }
            // A name containing "raven" wins outright. Other bird-like names are used only after
            // Munin's own idle sound.
            foreach (string n in names)
            {
                if (n.ToLowerInvariant().Contains("raven"))
                {
                    _sound = ZNetScene.instance.GetPrefab(n);
                    break;
                }
            }
            // Falls back to the first idle-effect prefab that carries an AudioSource anywhere
            // beneath it.
            if (_sound == null && munin != null && munin.m_idleEffect != null && munin.m_idleEffect.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData e in munin.m_idleEffect.m_effectPrefabs)
                {
                    if (e != null && e.m_prefab != null && e.m_prefab.GetComponentInChildren<AudioSource>(true) != null)
                    {
                        _sound = e.m_prefab;
                        break;
                    }
                }
            }
            // Any crow or bird match, in prefab-list order.
            if (_sound == null && names.Count > 0)
            {
                _sound = ZNetScene.instance.GetPrefab(names[0]);
            }
            // Last resort keeps the whole EffectList rather than one prefab, so Caw spawns it
            // through Create.
            if (_sound == null && ZNetScene.instance != null)
            {
                GameObject drake = ZNetScene.instance.GetPrefab("Hatchling");
                BaseAI ai = drake != null ? drake.GetComponent<BaseAI>() : null;
                if (ai != null && ai.m_alertedEffects != null && ai.m_alertedEffects.m_effectPrefabs != null && ai.m_alertedEffects.m_effectPrefabs.Length > 0)
                {
                    _soundList = ai.m_alertedEffects;
                }
            }
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Munin's scream sound: " +
                    (_sound != null ? _sound.name : (_soundList != null ? "drake hatchling alert" : "none found")) +
                    ". Raven-like sounds in the game: " + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "none"));
            }
        }

        // The shout used in several abilities: one sound spawned on the player with the
        // given pitch and volume, audible from further away than usual.
        internal static void Caw(Player p, float pitch, float volume)
        {
            // Head height above the player's root. Spawn uses the same offset.
            CawAt(p.transform, p.transform.position + Vector3.up * 1.4f, pitch, volume, true);
        }

        /// <summary>
        /// The same caw from any bird, not only one on a player: spawned at a point near the
        /// transform, and parented to it when follow is set, so the sound moves with the bird.
        /// Heard only here, like Caw.
        /// </summary>
        internal static void CawAt(Transform from, Vector3 at, float pitch, float volume, bool follow)
        {
            // Caw can run before any Spawn, so the search may happen here first, with the visible
            // template.
            if (!_searched)
            {
                FindSound(Shoulder.Template(true));
            }
            Transform parent = follow ? from : null;
            GameObject[] spawned = null;
            if (_sound != null)
            {
                // Parented to the bird when it follows, so the sound moves with it while it plays.
                GameObject sfx = UnityEngine.Object.Instantiate(_sound, at, from.rotation, parent);
                // Prefabs without their own timed cleanup are removed after 4 seconds, so repeated
                // shouts do not pile up objects.
                if (sfx.GetComponent<TimedDestruction>() == null)
                {
                    UnityEngine.Object.Destroy(sfx, 4f);
                }
                spawned = new[] { sfx };
            }
            else if (_soundList != null)
            {
                spawned = _soundList.Create(at, from.rotation, parent);
            }
            if (spawned == null)
            {
                return;
            }
            foreach (GameObject o in spawned)
            {
                if (o == null)
                {
                    continue;
                }
                foreach (AudioSource a in o.GetComponentsInChildren<AudioSource>(true))
                {
                    a.pitch = pitch;
                    a.volume = volume;
                    // Raises the hearing range to at least 60 units and never lowers a larger one.
                    a.maxDistance = Mathf.Max(a.maxDistance, 60f);
                }
            }
        }

        // ---------- the spawned effect, local on every peer ----------

        private static void Spawn(Player p)
        {
            try
            {
                // Nothing plays at all if the raven template is missing, not even the shout.
                Raven munin = Shoulder.Template(true);
                if (munin == null)
                {
                    return;
                }
                Vector3 at = p.transform.position + Vector3.up * 1.4f;

                // Lower pitch (0.75) at full volume sets the scream apart from other shouts.
                Caw(p, 0.75f, 1f);
                ShoulderLife.Moment(p, true, "scream", ShoulderLife.ScreamSeconds);

                if (munin.m_despawnEffect != null)
                {
                    // Not parented, so the burst stays where the scream began. It is cleaned up
                    // after 3 seconds.
                    foreach (GameObject o in munin.m_despawnEffect.Create(at, p.transform.rotation))
                    {
                        UnityEngine.Object.Destroy(o, 3f);
                    }
                }

                Player local = Player.m_localPlayer;
                // Only a local player within 20 units of the screamer gets the shake. The shake
                // itself uses that same 20-unit radius.
                if (local != null && GameCamera.instance != null
                    && Vector3.Distance(local.transform.position, p.transform.position) < ShakeRange)
                {
                    GameCamera.instance.AddShake(p.transform.position, ShakeRange, 1.5f, false);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so one peer's failure does not break the RPC
                // handling.
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Scream effect failed: " + ex.Message);
                }
            }
        }
    }
}
