using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;

namespace WeldaVex
{
    // Co-op: the owner's client tells the others where its raven appeared, which bird it is, what it
    // says and when it flies away. The others raise their own copy of the raven at that spot and show
    // the line there, with the owner's name on the bubble.
    internal static class Shared
    {
        /// <summary>
        /// The four names are registered in Register and sent by the Broadcast methods; all clients
        /// must agree on them, so renaming one breaks the link with players on another build.
        /// </summary>
        internal const string RpcShow = "RavenWatch_ShareShow";
        internal const string RpcSay = "RavenWatch_ShareSay";
        internal const string RpcHide = "RavenWatch_ShareHide";
        internal const string RpcAlive = "RavenWatch_ShareAlive";
        /// <summary>
        /// A copy that has had at least one heartbeat is dropped when no further one comes for this
        /// many seconds; a copy that never had one waits for MaxLifeSeconds instead.
        /// </summary>
        const float AliveTimeout = 15f;

        // Per-player switch.
        internal static bool Enabled = false;

        const float ShowRange = 100f;
        const float ChatterSeconds = 9f;   // pause between the title lines over another player's copy
        const float MaxLifeSeconds = 900f; // a copy left with no news is dropped, not kept forever
        const int MaxGhosts = 8;           // copies kept at once; the oldest goes first

        static readonly List<Ghost> Ghosts = new List<Ghost>();
        static float _nextOwnerCheck;
        static bool _dumped;
        static Raven _hugin;
        static Raven _munin;

        // ---------------- sender side ----------------

        internal static void Register()
        {
            // Each handler reads its package in the exact order the matching Broadcast writes it:
            // name, bool, vector, quaternion, then string for Show.
            ZRoutedRpc.instance.Register<ZPackage>(RpcShow, OnShow);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, OnSay);
            ZRoutedRpc.instance.Register<ZPackage>(RpcHide, OnHide);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAlive, OnAlive);
        }

        // The shared copies are scene objects of this scene; a new scene has none of them.
        internal static void Reset()
        {
            foreach (Ghost g in Ghosts) Destroy(g);
            Ghosts.Clear();
        }

        // the map pin of someone else's raven
        internal static bool MapPin = true;

        // The owner's raven has appeared: owner's name, which bird, where, and its title.
        internal static void BroadcastShow(Raven raven, Raven.RavenText text)
        {
            // The local player is needed for the owner's name; without one nothing is sent.
            if (!Enabled || ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            ZPackage z = new ZPackage();
            z.Write(Player.m_localPlayer.GetPlayerName());
            z.Write(raven.m_isMunin);
            z.Write(raven.transform.position);
            z.Write(raven.transform.rotation);
            // A null title is sent as an empty string, since the receiver always reads a string in
            // this slot.
            z.Write(text.m_topic ?? "");
            // Target 0 sends to everyone, the sender included; OnShow drops that echo by session
            // id.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcShow, z);
        }

        // The owner's words — shown to everyone nearby.
        internal static void BroadcastSay(Raven.RavenText text)
        {
            if (!Enabled || ZRoutedRpc.instance == null) return;
            ZPackage z = new ZPackage();
            z.Write(text.m_topic ?? "");
            z.Write(text.m_text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSay, z);
        }

        // The owner's raven flies away — the copies fly away with it.
        internal static void BroadcastHide()
        {
            if (!Enabled || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcHide, new ZPackage());
        }

        // The owner's raven is still here.
        internal static void BroadcastAlive()
        {
            if (!Enabled || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAlive, new ZPackage());
        }

        // ---------------- receiver side ----------------

        static void OnShow(long sender, ZPackage p)
        {
            // The package is read in full before any early return, so the read order always
            // matches the write order.
            string owner = p.ReadString();
            bool munin = p.ReadBool();
            Vector3 pos = p.ReadVector3();
            Quaternion rot = p.ReadQuaternion();
            string title = p.ReadString();

            if (!Enabled) return;
            // Without this check the owner would raise a copy on top of its own raven.
            if (sender == ZDOMan.GetSessionID()) return;   // own echo — the local raven is the original
            if (Player.m_localPlayer == null) return;

            // never keep two copies of one owner in this player's scene
            Remove(sender, false);

            // too many copies: the oldest one goes
            if (Ghosts.Count >= MaxGhosts) Remove(Ghosts[0].Owner, false);

            // The record and pin are kept even beyond ShowRange, so the map still shows a far
            // raven.
            Ghost g = new Ghost();
            g.Owner = sender;
            g.OwnerName = owner;
            g.Munin = munin;
            g.Title = title;
            g.Pos = pos;
            g.Born = Time.time;
            g.LastAlive = Time.time;
            // The first title line comes two seconds after the copy appears, then every
            // ChatterSeconds.
            g.NextChatter = Time.time + 2f;
            if (MapPin && Minimap.instance != null)
                g.Pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, Label(g), false, false);
            Ghosts.Add(g);

            // Beyond 100 m only the record and pin exist; Go stays null and no animation or text
            // is shown.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, pos) > ShowRange) return;
            Raven original = FindRaven(munin);
            if (original == null || original.m_visual == null) return;

            // The copy is made from the visual of a local Raven of the same bird; if this client
            // has none loaded, no copy is raised.
            GameObject copy = Object.Instantiate(original.m_visual, pos, rot);
            copy.name = "RavenWatch_SharedRaven";
            copy.SetActive(true);

            // The copy collides with nothing.
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            RemoveExclamation(original, copy);
            DumpOnce(original, copy);

            g.Go = copy;
            g.Anim = copy.GetComponentInChildren<Animator>();
            if (g.Anim != null)
            {
                g.Anim.enabled = true;
                // AlwaysAnimate keeps the fly-in running even when the copy is off camera.
                g.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Rebind and Update(0) put the fresh clone's animator into a defined state before
                // the trigger is set.
                g.Anim.Rebind();
                g.Anim.Update(0f);
                g.Anim.SetTrigger("flyin");
            }
            // The first landing check comes 1.5 s after the fly-in trigger.
            g.NextLandCheck = Time.time + 1.5f;
        }

        // The owner's raven speaks: the line goes to the chat of players near the spot and over the copy.
        static void OnSay(long sender, ZPackage p)
        {
            string topic = p.ReadString();
            string text = p.ReadString();

            if (!Enabled) return;
            // A Say for an owner with no record, such as one that arrived before Show, is ignored.
            Ghost g = Find(sender);
            if (g == null) return;
            if (Chat.instance == null) return;

            // From now on Update no longer repeats the title over this copy.
            g.Talked = true;               // the title line over the raven is over
            // into the chat log of the players near the spot
            Player local = Player.m_localPlayer;
            if (local != null &&
                Vector3.Distance(local.transform.position, g.Pos) <= ShowRange)
                ToChat(g, topic, text);
            if (g.Go == null) return;      // too far away to have its own copy
            // With both parts set, the topic goes in orange above the words; Style's prefix then
            // swaps that orange for the bird's colour.
            string t = string.IsNullOrEmpty(topic) ? text
                : (string.IsNullOrEmpty(text) ? topic : "<color=orange>" + topic + "</color>\n" + text);
            // This bubble stays 20 s; title bubbles in Update stay 6 s.
            Chat.instance.SetNpcText(g.Go, Vector3.up * TextOffset(g), 20f, 20f, Label(g), t, true);

            if (g.Anim != null) g.Anim.SetTrigger("talk");
        }

        static void OnHide(long sender, ZPackage p)
        {
            if (!Enabled) return;
            Remove(sender, true);
        }

        // the owner answers that its raven is still here — nothing to show
        static void OnAlive(long sender, ZPackage p)
        {
            if (!Enabled) return;
            Ghost g = Find(sender);
            if (g == null) return;
            g.LastAlive = Time.time;
            g.Heartbeat = true;
        }

        // ---------------- per frame ----------------

        internal static void Update()
        {
            // With no copies kept, the owner check below is skipped too.
            if (Ghosts.Count == 0) return;
            Player local = Player.m_localPlayer;

            // The player list is checked at most every five seconds.
            if (Time.time >= _nextOwnerCheck)
            {
                _nextOwnerCheck = Time.time + 5f;
                DropLeftOwners();
            }

            // Walking backwards lets RemoveAt run without skipping an entry.
            for (int i = Ghosts.Count - 1; i >= 0; i--)
            {
                Ghost g = Ghosts[i];
                bool stale = Time.time - g.Born > MaxLifeSeconds;
                if (stale || (g.DieAt > 0f && Time.time >= g.DieAt)
                          || (g.Heartbeat && Time.time - g.LastAlive > AliveTimeout))
                {
                    Destroy(g);
                    Ghosts.RemoveAt(i);
                    continue;
                }
                // Only the copy is destroyed here, not the record; it is not raised again when the
                // player comes back near.
                if (g.Go == null) continue; // far away right now; the pin stays
                // the player walked away from the spot — the copy goes
                if (local != null && Vector3.Distance(local.transform.position, g.Go.transform.position) > ShowRange * 1.5f)
                {
                    DestroyCopy(g);
                    continue;
                }

                // a copy still in the air is pushed to land, at most three times
                if (g.DieAt < 0f && g.Anim != null && g.LandTries < 3 && Time.time >= g.NextLandCheck)
                {
                    g.NextLandCheck = Time.time + 1.5f;
                    if (InTag(g.Anim, "away"))
                    {
                        g.LandTries++;
                        // The first retry repeats the fly-in; the second and third use the
                        // teleport-in trigger.
                        g.Anim.SetTrigger(g.LandTries >= 2 ? "teleportin" : "flyin");
                        Plugin.Instance.Log("Shared raven copy still away, landing try " + g.LandTries);
                    }
                    else g.LandTries = 3;
                }

                // the title over the copy, again and again, until the owner's raven speaks
                if (g.DieAt < 0f && !g.Talked && Time.time >= g.NextChatter
                    && Chat.instance != null && !string.IsNullOrEmpty(g.Title))
                {
                    g.NextChatter = Time.time + ChatterSeconds;
                    Chat.instance.SetNpcText(g.Go, Vector3.up * TextOffset(g), 20f, 6f, Label(g), g.Title, false);
                }
            }
        }

        static void DropLeftOwners()
        {
            if (ZNet.instance == null) return;
            HashSet<long> here = new HashSet<long>();
            // Ghost.Owner holds the RPC sender id, compared here with each player's character user
            // id.
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) here.Add(info.m_characterID.UserID);
            for (int i = Ghosts.Count - 1; i >= 0; i--)
                if (!here.Contains(Ghosts[i].Owner)) { Destroy(Ghosts[i]); Ghosts.RemoveAt(i); }
        }

        // ---------------- helpers ----------------

        static void ToChat(Ghost g, string topic, string text)
        {
            // Empty text gives the topic alone; otherwise the topic, when present, is joined to
            // the text by an em dash.
            string body = string.IsNullOrEmpty(text) ? topic
                        : (string.IsNullOrEmpty(topic) ? "" : topic + " \u2014 ") + text;
            // Line breaks are flattened so a chat entry is one line.
            body = body.Replace("\r", "").Replace("\n", " ");
            string col = g.Munin ? Style.MuninTitle : Style.HuginTitle;
            Chat.instance.AddString("<color=" + col + ">" + Label(g) + "</color>", body, Talker.Type.Normal);
            // Zeroing the private hide timer keeps the chat window open.
            Traverse.Create(Chat.instance).Field("m_hideTimer").SetValue(0f);   // show until the next message
        }

        // Patch helper (Style): is this gameobject one of the shared copies — and whose bird.
        internal static bool IsCopy(GameObject go, out bool munin)
        {
            // munin is set before each return, as an out parameter must be.
            munin = false;
            if (go == null) return false;
            foreach (Ghost g in Ghosts) if (g.Go == go) { munin = g.Munin; return true; }
            return false;
        }

        static Ghost Find(long owner)
        {
            foreach (Ghost g in Ghosts) if (g.Owner == owner) return g;
            return null;
        }

        // flyAway: true for the owner's own hide — the copy flies away and goes three seconds later
        static void Remove(long owner, bool flyAway)
        {
            Ghost g = Find(owner);
            if (g == null) return;
            if (flyAway && g.Go != null && g.Anim != null)
            {
                g.Anim.SetTrigger("flyaway");
                if (Chat.instance != null) Chat.instance.ClearNpcText(g.Go);
                RemovePin(g);
                // The record stays for three seconds so the fly-away plays; Update removes it when
                // DieAt is reached.
                g.DieAt = Time.time + 3f;
                return;
            }
            // With no copy or animator there is nothing to fly, so the record goes at once.
            Destroy(g);
            Ghosts.Remove(g);
        }

        static void Destroy(Ghost g)
        {
            DestroyCopy(g);
            RemovePin(g);
        }

        static void DestroyCopy(Ghost g)
        {
            if (g.Go == null) return;
            if (Chat.instance != null) Chat.instance.ClearNpcText(g.Go);
            Object.Destroy(g.Go);
            g.Go = null;
            g.Anim = null;
        }

        static void RemovePin(Ghost g)
        {
            if (g.Pin != null && Minimap.instance != null) Minimap.instance.RemovePin(g.Pin);
            g.Pin = null;
        }

        // Removes the original's exclamation mark from the copy: found by its path under the visual,
        // by its name, and by any child named like an exclamation.
        internal static void RemoveExclamation(Raven source, GameObject copy)
        {
            string name = source.m_exclamation != null ? source.m_exclamation.name : null;
            List<GameObject> doomed = new List<GameObject>();
            // The path lookup only works when the exclamation lies under the visual, since the
            // copy is cloned from the visual alone.
            if (name != null && source.m_exclamation.transform.IsChildOf(source.m_visual.transform))
            {
                Transform match = copy.transform.Find(RelativePath(source.m_visual.transform, source.m_exclamation.transform));
                if (match != null) doomed.Add(match.gameObject);
            }
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                // The copy root is never removed, even when its name matches.
                if (t == copy.transform) continue;
                if ((name != null && t.name == name)
                    || t.name.IndexOf("exclam", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || t.name.IndexOf("exclem", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    doomed.Add(t.gameObject);
            }
            // Deactivation hides the marks this frame; Object.Destroy only takes effect at the end
            // of the frame.
            foreach (GameObject d in doomed) { d.SetActive(false); Object.Destroy(d); }
        }

        // Is the animator in, or moving into, a state with the given tag.
        static bool InTag(Animator anim, string tag)
        {
            // An animator not yet initialised counts as not in the tag, which ends the landing
            // retries.
            if (anim == null || !anim.isInitialized) return false;
            return anim.GetCurrentAnimatorStateInfo(0).IsTag(tag) || anim.GetNextAnimatorStateInfo(0).IsTag(tag);
        }

        // One diagnostic line with the layout of the first copy.
        static void DumpOnce(Raven source, GameObject copy)
        {
            if (_dumped || Plugin.Instance == null) return;
            // Set before the work, so a failing dump is still tried only once.
            _dumped = true;
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("Shared raven copy layout. exclamation=");
                sb.Append(source.m_exclamation != null ? RelativePath(source.transform, source.m_exclamation.transform) : "none");
                sb.Append(" visual=").Append(RelativePath(source.transform, source.m_visual.transform));
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                {
                    Renderer r = t.GetComponent<Renderer>();
                    sb.Append(" | ").Append(RelativePath(copy.transform, t)).Append(t.gameObject.activeSelf ? "" : "(off)");
                    if (r != null) sb.Append(r.enabled ? "[R]" : "[r-off]");
                }
                Plugin.Instance.Log(sb.ToString());
            }
            catch (System.Exception e) { Plugin.Instance.Log("layout dump failed: " + e.Message); }
        }

        // Path from the given root down to the child, by transform names.
        static string RelativePath(Transform root, Transform child)
        {
            if (child == root) return ".";
            string path = child.name;
            Transform t = child.parent;
            // Example: root A, child A/B/C gives "B/C". A child not under root gives its full path
            // from the scene top.
            while (t != null && t != root) { path = t.name + "/" + path; t = t.parent; }
            return path;
        }

        // finds the original visuals: they are already loaded, the local Raven instances
        static Raven FindRaven(bool munin)
        {
            // Cached per bird; the scene search runs only while the wanted bird has not been
            // found.
            if (munin && _munin != null) return _munin;
            if (!munin && _hugin != null) return _hugin;
            foreach (Raven r in Object.FindObjectsByType<Raven>(FindObjectsSortMode.None))
            {
                // With several ravens of one kind, the last found is kept.
                if (r.m_isMunin) _munin = r; else _hugin = r;
            }
            return munin ? _munin : _hugin;
        }

        static string Label(Ghost g)
        {
            string bird = g.Munin ? "Мунін" : "Хугін";
            return bird + " \u2192 " + g.OwnerName;
        }

        // where the line of words stands above the raven: the raven's own offset, 1.5 without one
        static float TextOffset(Ghost g)
        {
            Raven r = FindRaven(g.Munin);
            return r != null ? r.m_textOffset : 1.5f;
        }

        sealed class Ghost
        {
            public long Owner;
            public string OwnerName;
            public bool Munin;
            public string Title;
            public Vector3 Pos;
            public GameObject Go;       // null while this player is far from the spot
            public Animator Anim;
            public float Born;
            public float NextChatter;
            public float DieAt = -1f;
            public bool Talked;
            public Minimap.PinData Pin;
            public int LandTries;       // pushes to land so far
            public float NextLandCheck;
            public float LastAlive;
            public bool Heartbeat;
        }
    }

    // The owner's raven appears with one of the mod's lines — the others get a copy.
    [HarmonyPatch(typeof(Raven), "Spawn")]
    static class SharedSpawnPatch
    {
        static void Postfix(Raven __instance, Raven.RavenText text)
        {
            if (!Shared.Enabled || text == null || text.m_key == null || !text.m_key.StartsWith("WeldaVex_")) return;
            if (__instance.transform.position.y > 5000f) return;
            Shared.BroadcastShow(__instance, text);
        }
    }

    // The owner's raven speaks one of the mod's lines (not a quip) — the others hear it.
    [HarmonyPatch(typeof(Raven), "Talk")]
    static class SharedTalkPatch
    {
        static void Prefix(Raven __instance)
        {
            if (!Shared.Enabled) return;
            Raven.RavenText cur = Plugin.CurrentText(__instance);
            if (cur != null && cur.m_key != null && cur.m_key.StartsWith("WeldaVex_") && !Plugin.IsQuip(cur.m_key))
                Shared.BroadcastSay(cur);
        }
    }

    // The owner's raven flies away — the copies fly away with it.
    [HarmonyPatch(typeof(Raven), "FlyAway")]
    static class SharedFlyAwayPatch
    {
        static void Prefix(Raven __instance)
        {
            if (!Shared.Enabled || Plugin.HoldsQuip(__instance) || Plugin.HoldsVisit(__instance)) return;
            Raven.RavenText cur = Plugin.CurrentText(__instance);
            if (cur != null && cur.m_key != null && cur.m_key.StartsWith("WeldaVex_"))
                Shared.BroadcastHide();
        }
    }
}
