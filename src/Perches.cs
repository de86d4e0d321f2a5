using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The perches as a whole: which raven sits on which seat, the orders to go to a perch and
    /// to come back, the perch definitions, the birds drawn on the seats, perch talk sent to
    /// everyone, and the strength a perched raven gathers.
    /// </summary>
    /// <remarks>
    /// A seat is written by the perch's owner as one record (see <see cref="Occupant"/>); the
    /// raven item of the one who sat carries the same token, so a seat whose token no raven
    /// holds any more is let go, and a raven whose seat no longer holds its token comes home.
    /// While a raven sits on a perch its shoulder bird stays where it is, hidden, so it can fly
    /// back from the perch the moment it is called.
    /// </remarks>
    internal static class Perches
    {
        /// <summary>Strength a perch gives in one game day when nothing about it is known.</summary>
        internal static float DailyCap = 40f;
        /// <summary>How far an order looks for a perch with a free seat, in metres.</summary>
        internal static float FindRadius = 30f;
        /// <summary>Closer than this a raven called back flies from the perch; farther, it appears by you.</summary>
        internal static float FarFly = 40f;
        /// <summary>Within this of its perch a player gets the raven handed back, or sees it fly in.</summary>
        internal static float Reach = 45f;
        /// <summary>Strength out in the open, and per point of comfort above 1 under a roof, and at most.</summary>
        internal static float ColdMul = 0.5f, ComfortStep = 0.1f, MaxMul = 2f;
        /// <summary>How far ahead of a seat a wall stops the bird turning to face it.</summary>
        internal static float WallReach = 0.6f;
        /// <summary>Seconds after the local player arrives before seats and items are squared up.</summary>
        internal static float FreshSeconds = 15f;

        /// <summary>True once the local player's raven items have been read, so their tokens are known.</summary>
        internal static bool Ready;
        /// <summary>True once the local player has been in the world long enough for everything to load.</summary>
        internal static bool FreshDone;

        // On the raven item: where it sits ("perch|seat|token|x|y|z|perDay|mul|since"), and today's gain
        // ("day|gained|worldTime").
        private const string SpotKey = "RavenWatch_perch";
        private const string DayKey = "RavenWatch_perchDay";
        // On the player's ZDO, so every client knows the shoulder is empty.
        private const string FlagH = "RavenWatch_PerchH", FlagM = "RavenWatch_PerchM";
        private const string SayRpc = "RavenWatch_PerchSay", TalkRpc = "RavenWatch_PerchTalk", BrokeRpc = "RavenWatch_PerchBroke";

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// One seat's record as the perch's owner writes it: side, level, player id, peer id,
        /// token, flip, gender and the owner's name, joined by "|" with the name last.
        /// </summary>
        internal sealed class Occupant
        {
            internal string Raw = "";
            internal bool Munin;
            internal int Level = 1;
            internal string Name = "";
            internal bool Female;
            internal long Pid;
            /// <summary>The peer that sat the raven; 0 lets any peer take the seat.</summary>
            internal long Uid;
            internal string Token = "";
            internal bool Flip;

            /// <summary>The wire text for these fields.</summary>
            internal string Record()
            {
                return (Munin ? "M" : "H") + "|" + Level.ToString(C) + "|" + Pid.ToString(C) + "|" + Uid.ToString(C)
                    + "|" + Token + "|" + (Flip ? "1" : "0") + "|" + (Female ? "1" : "0") + "|" + Name;
            }
        }

        // ----- perch definitions -----

        private static List<WsModel> _defs;

        /// <summary>
        /// The perch definitions: workshop models with a name, a daily strength norm and the two
        /// paw poses, read once from RavenWatch/perches.txt in the config folder.
        /// </summary>
        internal static List<WsModel> Defs
        {
            get
            {
                if (_defs == null) _defs = LoadDefs();
                return _defs;
            }
        }

        internal static string DefsPath
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "perches.txt"); }
        }

        /// <summary>The definition of the perch built from that prefab, or null.</summary>
        internal static WsModel DefOf(string prefabName)
        {
            foreach (WsModel d in Defs)
                if (d.Id == prefabName) return d;
            return null;
        }

        /// <summary>
        /// Reads lines "perch &lt;prefab&gt;", then "name", "perday", "pose" and "stand" (11 numbers each),
        /// "cost", "station" and a "part" line per part for that perch; "#" lines are notes.
        /// </summary>
        private static List<WsModel> LoadDefs()
        {
            List<WsModel> defs = new List<WsModel>();
            try
            {
                string path = DefsPath;
                if (!File.Exists(path)) return defs;
                WsModel cur = null;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int sp = line.IndexOf(' ');
                    string key = sp < 0 ? line : line.Substring(0, sp);
                    string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                    if (key == "perch")
                    {
                        // Until a name line comes, the perch is called by its prefab.
                        cur = new WsModel { Id = rest, Name = rest, Use = "perch", File = path, PerDay = DailyCap };
                        defs.Add(cur);
                        continue;
                    }
                    // Lines before the first perch belong to nothing.
                    if (cur == null) continue;
                    float v;
                    if (key == "name") cur.Name = rest;
                    else if (key == "perday" && float.TryParse(rest, NumberStyles.Float, C, out v) && v > 0f) cur.PerDay = v;
                    else if (key == "pose") Numbers(rest, cur.Pose);
                    else if (key == "stand") Numbers(rest, cur.Stand);
                    else if (key == "cost") cur.Cost = rest;
                    else if (key == "station") cur.Station = rest;
                    else if (key == "part") cur.Parts.Add(Part(rest));
                }
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Perch definitions: " + ex.Message);
            }
            return defs;
        }

        /// <summary>"&lt;game prefab or @seat&gt; x y z [rx ry rz [sx sy sz]]": where the part stands, turned and scaled.</summary>
        private static WsPart Part(string text)
        {
            int sp = text.IndexOf(' ');
            float[] n = { 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f };
            Numbers(sp < 0 ? "" : text.Substring(sp + 1), n);
            return new WsPart
            {
                Src = sp < 0 ? text : text.Substring(0, sp), Pos = new Vector3(n[0], n[1], n[2]),
                Rot = new Vector3(n[3], n[4], n[5]), Scale = new Vector3(n[6], n[7], n[8])
            };
        }

        // The perch the plug-in ships: two seats on a rail on a post, built with the hammer at a workbench.
        private static readonly string[] BuiltIn =
        {
            "# Жердини, які будує молот. «perch» починає жердину й дає назву її префаба; рядки після нього — її:",
            "# name — назва; perday — скільки сили дає за ігровий день; cost — ціна (предмет:кількість …);",
            "# station — біля чого будувати; part — деталь: префаб гри або @seat (місце для ворона), далі x y z,",
            "# поворот x y z і розмір x y z; pose і stand — пози лап, по 11 чисел.",
            "# Рядки з # на початку пропускаються. Зміни діють після перезапуску гри.",
            "perch RavenWatch_Perch",
            "name Жердина",
            "perday 40",
            "cost Wood:4",
            "station piece_workbench",
            "part wood_pole2 0 0 0",
            "part wood_pole 0 1.9 0 0 0 90",
            "part @seat -0.25 2 0",
            "part @seat 0.25 2 0",
        };

        /// <summary>Writes perches.txt with the shipped perch when it is missing; a file there is never overwritten.</summary>
        internal static void EnsureDefs()
        {
            if (File.Exists(DefsPath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(DefsPath));
            // UTF-8 without a byte order mark, so the first line still starts with #.
            File.WriteAllLines(DefsPath, BuiltIn, new System.Text.UTF8Encoding(false));
        }

        private static void Numbers(string text, float[] into)
        {
            string[] parts = text.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Missing numbers stay 0 and extra ones are ignored.
            for (int i = 0; i < into.Length && i < parts.Length; i++)
                float.TryParse(parts[i], NumberStyles.Float, C, out into[i]);
        }

        // ----- the perch as a piece the hammer builds -----

        // Made once and shared by every network scene and object database; kept switched off, so
        // the pieces stay prefabs and never wake in the world.
        private static GameObject _holder;
        private static readonly List<GameObject> Pieces = new List<GameObject>();

        /// <summary>Each definition as a piece, made from the scene's prefabs, into the network scene.</summary>
        internal static void Register(ZNetScene scene)
        {
            if (_holder == null)
            {
                _holder = new GameObject("RavenWatch_Perches");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
                foreach (WsModel d in Defs) Pieces.Add(MakePiece(d, scene.m_prefabs));
            }
            foreach (GameObject p in Pieces)
                if (!scene.m_prefabs.Contains(p)) scene.m_prefabs.Add(p);
            Register(ObjectDB.instance);
        }

        /// <summary>The pieces into the hammer's piece table, once they are made.</summary>
        internal static void Register(ObjectDB db)
        {
            GameObject hammer = db != null ? db.GetItemPrefab("Hammer") : null;
            if (hammer == null) return;
            List<GameObject> table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            foreach (GameObject p in Pieces)
                if (!table.Contains(p)) table.Add(p);
        }

        /// <summary>
        /// The piece of a definition: named by its Id, with its name, cost and station, a child per
        /// part (seat_N for the seats, the game prefab's look for the rest) and the perch view.
        /// </summary>
        private static GameObject MakePiece(WsModel d, List<GameObject> from)
        {
            GameObject go = new GameObject(d.Id);
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<ZNetView>();
            go.AddComponent<WearNTear>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = d.Name;
            GameObject station = from.Find(g => g != null && g.name == d.Station);
            piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            List<Piece.Requirement> cost = new List<Piece.Requirement>();
            foreach (string c in d.Cost.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = c.Split(':');
                GameObject item = from.Find(g => g != null && g.name == f[0]);
                int amount;
                if (f.Length == 2 && item != null && int.TryParse(f[1], NumberStyles.Integer, C, out amount))
                    cost.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount });
            }
            piece.m_resources = cost.ToArray();
            int seats = 0;
            foreach (WsPart part in d.Parts)
            {
                Transform t;
                if (part.Src == "@seat") t = new GameObject("seat_" + seats++).transform;
                else
                {
                    // A part the game has no prefab for is left out.
                    GameObject src = from.Find(g => g != null && g.name == part.Src);
                    if (src == null) continue;
                    t = Object.Instantiate(src, go.transform, false).transform;
                    // Only its look is kept: its own network view, piece and wear go.
                    foreach (MonoBehaviour b in t.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(b);
                }
                t.SetParent(go.transform, false);
                t.localPosition = part.Pos;
                t.localEulerAngles = part.Rot;
                t.localScale = part.Scale;
            }
            go.AddComponent<PerchView>();
            return go;
        }

        // ----- seats on the wire -----

        /// <summary>The ZDO key of a seat's record; +"o" is its outfit, +"g" a departure.</summary>
        internal static string SeatKey(int seat)
        {
            return "RavenWatch_seat" + seat.ToString(C);
        }

        /// <summary>The occupant in a seat record, or null for an empty or unreadable one.</summary>
        internal static Occupant Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // The name is last and keeps any "|" of its own.
            string[] f = raw.Split(new[] { '|' }, 8);
            if (f.Length < 8 || (f[0] != "H" && f[0] != "M")) return null;
            int level;
            long pid, uid;
            if (!int.TryParse(f[1], NumberStyles.Integer, C, out level)
                || !long.TryParse(f[2], NumberStyles.Integer, C, out pid)
                || !long.TryParse(f[3], NumberStyles.Integer, C, out uid)
                || f[4].Length == 0) return null;
            return new Occupant
            {
                Raw = raw, Munin = f[0] == "M", Level = level, Pid = pid, Uid = uid,
                Token = f[4], Flip = f[5] == "1", Female = f[6] == "1", Name = f[7]
            };
        }

        /// <summary>The sender may change this seat: its own peer, the perch's owner, or anyone once that peer is gone.</summary>
        internal static bool MayChange(long sender, Occupant cur)
        {
            // OnSeat runs on the perch's owner only, so a sender that is this peer is the owner.
            return cur != null && (cur.Uid == 0 || sender == cur.Uid || sender == ZDOMan.GetSessionID() || !Online(cur.Uid));
        }

        /// <summary>True while that peer is in the game.</summary>
        internal static bool Online(long uid)
        {
            if (uid == 0) return false;
            if (uid == ZDOMan.GetSessionID() || ZNet.instance == null) return true;
            if (ZNet.instance.GetPeer(uid) != null) return true;
            // A client knows only the server as a peer; the player list names everyone.
            foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                if (pi.m_characterID.UserID == uid) return true;
            return false;
        }

        /// <summary>The player still wears a raven carrying that seat token.</summary>
        internal static bool HasToken(Player p, string token)
        {
            if (p == null || string.IsNullOrEmpty(token)) return false;
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            return TokenOf(h) == token || TokenOf(m) == token;
        }

        /// <summary>Asks the perch's owner to turn the seat's raven the other way.</summary>
        internal static void RequestTurn(PerchView v, int seat)
        {
            Occupant o = v != null ? v.At(seat) : null;
            if (o == null) return;
            Occupant turned = Parse(o.Raw);
            turned.Flip = !o.Flip;
            v.Send(seat, turned.Record() + "\n" + v.Outfit(seat));
        }

        // ----- the place itself -----

        /// <summary>Whether the place has a roof over it, and how comfortable it is.</summary>
        internal static void Measure(Vector3 pos, out bool roof, out int comfort)
        {
            roof = Cover.IsUnderRoof(pos);
            comfort = SE_Rested.CalculateComfortLevel(roof, pos);
        }

        /// <summary>Reads the stored "roof|comfort", e.g. "1|5".</summary>
        internal static bool ParseEnv(string s, out bool roof, out int comfort)
        {
            roof = false;
            comfort = 0;
            if (string.IsNullOrEmpty(s)) return false;
            string[] f = s.Split('|');
            if (f.Length != 2 || !int.TryParse(f[1], NumberStyles.Integer, C, out comfort)) return false;
            roof = f[0] == "1";
            return true;
        }

        /// <summary>How fast strength comes here: below 1 in the open (cold), more the cosier it is under a roof.</summary>
        internal static float Mul(bool sheltered, int comfort)
        {
            if (!sheltered) return ColdMul;
            return Mathf.Min(MaxMul, 1f + ComfortStep * Mathf.Max(0, comfort - 1));
        }

        internal static string EnvText(bool roof, int comfort)
        {
            return (roof ? "під дахом, затишок " + comfort : "просто неба")
                + " · сила ×" + Mul(roof, comfort).ToString("0.#", C);
        }

        private static int _mask;

        private static int Mask
        {
            get
            {
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
                return _mask;
            }
        }

        /// <summary>True when a wall stands right in front of the seat, facing the given way.</summary>
        internal static bool WallAhead(PerchView v, int seat, bool flip)
        {
            if (v == null) return false;
            Transform f = v.Facing(seat, flip);
            Vector3 dir = Vector3.ProjectOnPlane(f.forward, Vector3.up);
            if (dir.sqrMagnitude < 0.0001f) return false;
            dir.Normalize();
            // Started a little ahead of the seat, so the perch's own rail is not taken for a wall.
            RaycastHit hit;
            return Physics.Raycast(f.position + Vector3.up * 0.15f + dir * 0.1f, dir, out hit, WallReach, Mask, QueryTriggerInteraction.Ignore);
        }

        // ----- the raven item -----

        /// <summary>Where a raven item says it sits.</summary>
        private sealed class Spot
        {
            internal ZDOID Perch;
            internal int Seat;
            internal string Token = "";
            internal Vector3 At;
            internal float PerDay, Mul = 1f;
            internal double Since;
        }

        private static string Raw(ItemDrop.ItemData item, string key)
        {
            string v;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(key, out v) ? v : null;
        }

        private static Spot Read(ItemDrop.ItemData item)
        {
            string raw = Raw(item, SpotKey);
            if (string.IsNullOrEmpty(raw)) return null;
            string[] f = raw.Split('|');
            if (f.Length < 9) return null;
            string[] id = f[0].Split(':');
            long user;
            uint num;
            Spot s = new Spot { Token = f[2] };
            if (id.Length != 2 || !long.TryParse(id[0], NumberStyles.Integer, C, out user)
                || !uint.TryParse(id[1], NumberStyles.Integer, C, out num)
                || !int.TryParse(f[1], NumberStyles.Integer, C, out s.Seat) || s.Token.Length == 0) return null;
            s.Perch = new ZDOID(user, num);
            float x, y, z;
            float.TryParse(f[3], NumberStyles.Float, C, out x);
            float.TryParse(f[4], NumberStyles.Float, C, out y);
            float.TryParse(f[5], NumberStyles.Float, C, out z);
            s.At = new Vector3(x, y, z);
            float.TryParse(f[6], NumberStyles.Float, C, out s.PerDay);
            float.TryParse(f[7], NumberStyles.Float, C, out s.Mul);
            double.TryParse(f[8], NumberStyles.Float, C, out s.Since);
            return s;
        }

        private static void Write(ItemDrop.ItemData item, Spot s)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SpotKey] = s.Perch.UserID.ToString(C) + ":" + s.Perch.ID.ToString(C) + "|" + s.Seat.ToString(C)
                + "|" + s.Token + "|" + s.At.x.ToString("0.##", C) + "|" + s.At.y.ToString("0.##", C) + "|" + s.At.z.ToString("0.##", C)
                + "|" + s.PerDay.ToString("0.##", C) + "|" + s.Mul.ToString("0.###", C) + "|" + s.Since.ToString("R", C);
        }

        private static string TokenOf(ItemDrop.ItemData item)
        {
            Spot s = Read(item);
            return s != null ? s.Token : null;
        }

        /// <summary>The raven sits on a perch.</summary>
        internal static bool On(ItemDrop.ItemData item)
        {
            return !string.IsNullOrEmpty(Raw(item, SpotKey));
        }

        private static string Flag(bool munin) { return munin ? FlagM : FlagH; }

        /// <summary>Takes the perch off the raven item; the day's count stays, so sitting again gives no second norm.</summary>
        private static void Clear(Player p, bool munin, ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData.Remove(SpotKey);
            if (p != null) NetFlag.Set(p, Flag(munin), false);
        }

        private static int Today { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }

        /// <summary>Today's gain on perches, and when it was last counted (0 when not today).</summary>
        private static float Gained(ItemDrop.ItemData item, out double at)
        {
            at = 0;
            string raw = Raw(item, DayKey);
            string[] f = raw != null ? raw.Split('|') : null;
            int day;
            float got;
            if (f == null || f.Length < 3 || !int.TryParse(f[0], NumberStyles.Integer, C, out day) || day != Today
                || !float.TryParse(f[1], NumberStyles.Float, C, out got)) return 0f;
            double.TryParse(f[2], NumberStyles.Float, C, out at);
            return got;
        }

        private static void SetGained(ItemDrop.ItemData item, float got, double at)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[DayKey] = Today.ToString(C) + "|" + got.ToString("0.###", C) + "|" + at.ToString("R", C);
        }

        /// <summary>"сьогодні x/y сили": what perches gave this raven today, of the norm of the one it sits on.</summary>
        internal static string DayText(ItemDrop.ItemData item)
        {
            double at;
            Spot s = Read(item);
            float norm = s != null && s.PerDay > 0f ? s.PerDay : DailyCap;
            return "сьогодні " + Mathf.FloorToInt(Gained(item, out at)) + "/" + Mathf.RoundToInt(norm) + " сили";
        }

        /// <summary>
        /// Strength for the time since the last count: the perch's norm per game day, faster
        /// where it is cosy and slower in the cold, never more than the norm in one day.
        /// </summary>
        private static void Gain(ItemDrop.ItemData item, Spot s, PerchView v)
        {
            if (v != null)
            {
                float perDay = v.PerDay, mul = v.Mul();
                // Kept on the item, so a perch far away still pays at its own rate.
                if (Mathf.Abs(perDay - s.PerDay) > 0.001f || Mathf.Abs(mul - s.Mul) > 0.001f)
                {
                    s.PerDay = perDay;
                    s.Mul = mul;
                    Write(item, s);
                }
            }
            double now = WorldTime.Now, at;
            float got = Gained(item, out at);
            float norm = s.PerDay > 0f ? s.PerDay : DailyCap;
            float dt = at > 0 ? (float)System.Math.Min(System.Math.Max(0, now - at), Power.GameDaySeconds()) : 0f;
            float rate = norm * s.Mul / Power.GameDaySeconds(), want = Mathf.Min(rate * dt, norm - got);
            // Power keeps two decimals: only whole hundredths are paid, and the time the rest stands for is counted again.
            float paid = Mathf.Floor(want * 100f) / 100f;
            if (want > 0f && rate > 0f) now -= (want - paid) / rate;
            if (paid > 0f && Trust.Active(item))
            {
                float before = Power.Get(item);
                Power.SetValue(item, before + paid);
                // Only what fitted under the raven's strength counts against the norm.
                got += Mathf.Max(0f, Power.Get(item) - before);
            }
            SetGained(item, got, now);
        }

        // ----- the local player's orders -----

        /// <summary>Why this raven cannot go to a perch now, or null; the item is the raven on that shoulder.</summary>
        internal static string WhyNot(Player p, bool munin, out ItemDrop.ItemData item)
        {
            item = p != null ? RavenSeat.On(p, munin) : null;
            if (item == null) return "не на плечі";
            if (p.IsDead()) return "ти не тут";
            if (!Trust.Active(item)) return "ще спить";
            if (Trust.Stranger(item, p)) return "не твій";
            if (On(item)) return "уже на жердині";
            if (Trust.Away(item) || (!munin && Shoulder.HuginAway)) return "відлетів";
            if (Orders.Busy(p, munin)) return Orders.BusyText(p, munin);
            return null;
        }

        /// <summary>The player's raven of that side, when it sits on this perch.</summary>
        internal static ItemDrop.ItemData MineOn(Player p, PerchView v, bool munin)
        {
            if (p == null || v == null || !v.Valid) return null;
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            Spot s = Read(item);
            return s != null && s.Perch == v.Id ? item : null;
        }

        /// <summary>E on a perch: sits the raven of that side here.</summary>
        internal static void Sit(Player p, PerchView v, bool munin)
        {
            Tell(p, munin, Place(p, v, munin));
        }

        /// <summary>E on a perch the raven sits on: it comes back to the shoulder from here.</summary>
        internal static void CallBack(Player p, PerchView v, bool munin, ItemDrop.ItemData held)
        {
            Spot s = Read(held);
            if (p == null || v == null || s == null) return;
            Clear(p, munin, held);
            v.Release(s.Seat, s.Token);
            Tell(p, munin, "повертається на плече");
        }

        /// <summary>The order: to the nearest perch in sight with a free seat, or back from the perch.</summary>
        internal static void Order(Player p, bool munin)
        {
            Tell(p, munin, On(RavenSeat.On(p, munin)) ? Back(p, munin) : ToPerch(p, munin));
        }

        /// <summary>Both to perches, each to its own seat; or back, those that sit.</summary>
        internal static void OrderBoth(Player p)
        {
            if (p == null) return;
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            bool back = On(h) || On(m);
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = munin ? m : h;
                if (item == null) continue;
                if (!back) Tell(p, munin, ToPerch(p, munin));
                else if (On(item)) Tell(p, munin, Back(p, munin));
            }
        }

        /// <summary>Both drop their orders and leave the perches for the shoulders.</summary>
        internal static void AllHome(Player p)
        {
            if (p == null) return;
            Orders.ReturnBoth(p);
            foreach (bool munin in new[] { false, true })
                if (On(RavenSeat.On(p, munin))) Tell(p, munin, Back(p, munin));
        }

        /// <summary>The line under a perch button: today's gain, why not, or how far the perch is.</summary>
        internal static string OrderSub(Player p, bool munin)
        {
            ItemDrop.ItemData item = p != null ? RavenSeat.On(p, munin) : null;
            if (item == null) return "не на плечі";
            if (On(item)) return "на жердині · " + DayText(item);
            string why = WhyNot(p, munin, out item);
            if (why != null) return why;
            float d;
            PerchView v = Nearest(p, out d);
            return v == null ? "нема жердини ближче " + Mathf.RoundToInt(FindRadius) + " м"
                : "жердина за " + Mathf.RoundToInt(d) + " м · безкоштовно";
        }

        /// <summary>The flight workshop's «На жердину»: the order, told back as a note.</summary>
        internal static string TestSit(Player p, bool munin)
        {
            if (p == null) return "Нема гравця.";
            return Plugin.RavenName(munin) + ": " + ToPerch(p, munin);
        }

        /// <summary>The flight workshop's «З жердини».</summary>
        internal static string TestBack(Player p, bool munin)
        {
            if (p == null) return "Нема гравця.";
            return Plugin.RavenName(munin) + ": " + (On(RavenSeat.On(p, munin)) ? Back(p, munin) : "не на жердині");
        }

        private static void Tell(Player p, bool munin, string note)
        {
            if (p != null && !string.IsNullOrEmpty(note)) p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + ": " + note);
        }

        private static string ToPerch(Player p, bool munin)
        {
            ItemDrop.ItemData item;
            string why = WhyNot(p, munin, out item);
            if (why != null) return why;
            float d;
            PerchView v = Nearest(p, out d);
            if (v == null) return "нема вільної жердини ближче " + Mathf.RoundToInt(FindRadius) + " м, яку видно";
            return Place(p, v, munin);
        }

        /// <summary>The nearest perch with a seat free that the player can see, within FindRadius.</summary>
        private static PerchView Nearest(Player p, out float dist)
        {
            PerchView best = null;
            dist = FindRadius;
            Vector3 eye = p.GetEyePoint();
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.Valid || Free(v) < 0) continue;
                Vector3 top = v.TalkPoint();
                float d = Vector3.Distance(p.transform.position, v.transform.position);
                if (d > dist) continue;
                // Seen: nothing solid between the eyes and the air above the seats.
                if (Physics.Linecast(eye, top, Mask, QueryTriggerInteraction.Ignore)) continue;
                best = v;
                dist = d;
            }
            return best;
        }

        // Seats just asked for, so two ravens sent together never ask for the same one before it is written.
        private static readonly Dictionary<string, float> Claimed = new Dictionary<string, float>();

        private static bool IsClaimed(PerchView v, int seat)
        {
            float until;
            return Claimed.TryGetValue(v.Id + "#" + seat, out until) && Time.time < until;
        }

        private static int Free(PerchView v)
        {
            int seat = v.FreeSeat();
            if (seat < 0 || !IsClaimed(v, seat)) return seat;
            for (int i = 0; i < v.Count; i++)
                if (v.At(i) == null && !IsClaimed(v, i)) return i;
            return -1;
        }

        /// <summary>Sits the raven on a free seat of this perch: the token on the item, the record to the perch's owner.</summary>
        private static string Place(Player p, PerchView v, bool munin)
        {
            ItemDrop.ItemData item;
            string why = WhyNot(p, munin, out item);
            if (why != null) return why;
            if (v == null || !v.Valid) return "жердини не видно";
            int seat = Free(v);
            if (seat < 0) return "нема місця";

            Spot s = new Spot
            {
                Perch = v.Id, Seat = seat, Token = System.Guid.NewGuid().ToString("N").Substring(0, 12),
                At = v.SeatT(seat).position, PerDay = v.PerDay, Mul = v.Mul(), Since = WorldTime.Now
            };
            Write(item, s);
            double at;
            // The count starts now, not when the raven last sat somewhere.
            SetGained(item, Gained(item, out at), s.Since);
            NetFlag.Set(p, Flag(munin), true);
            if (Claimed.Count > 32) Claimed.Clear();
            Claimed[v.Id + "#" + seat] = Time.time + 5f;

            Occupant o = new Occupant
            {
                Munin = munin, Level = Trust.ShownLevel(munin, item), Name = p.GetPlayerName(),
                Female = Grammar.Female(p), Pid = p.GetPlayerID(), Uid = ZDOMan.GetSessionID(), Token = s.Token
            };
            v.Send(seat, o.Record() + "\n" + Outfits.Code(item));
            return "летить на жердину за " + Mathf.RoundToInt(Vector3.Distance(p.transform.position, v.transform.position)) + " м";
        }

        /// <summary>Calls the raven from its perch: near, it flies from it; far, it leaves it and appears by you.</summary>
        private static string Back(Player p, bool munin)
        {
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            Spot s = Read(item);
            if (s == null) return "не на жердині";
            Clear(p, munin, item);
            PerchView v = Find(s.Perch);
            if (v != null && Vector3.Distance(p.transform.position, v.transform.position) < FarFly)
            {
                v.Release(s.Seat, s.Token);
                return "летить до тебе з жердини";
            }
            // Farther, the bird on the seat flies off and a new one arrives on the shoulder. A perch
            // out of view keeps the seat until you come near, when it is let go as stale.
            if (v != null) v.Depart(s.Seat, s.Token);
            Shoulder.Respawn(p, munin);
            return "покинув жердину й летить до тебе";
        }

        private static PerchView Find(ZDOID id)
        {
            foreach (PerchView v in PerchView.All)
                if (v != null && v.Valid && v.Id == id) return v;
            return null;
        }

        /// <summary>The raven comes home by itself: its seat is gone or no longer its own.</summary>
        private static void Home(Player p, bool munin, ItemDrop.ItemData item, string why)
        {
            Clear(p, munin, item);
            Shoulder.Respawn(p, munin);
            Tell(p, munin, why);
        }

        // ----- birds -----

        /// <summary>A new bird from the game raven's look, at the size given, with nothing to collide.</summary>
        private static GameObject Body(bool munin, float size)
        {
            Raven template = Shoulder.Template(munin);
            if (template == null || template.m_visual == null) return null;
            GameObject go = Object.Instantiate(template.m_visual);
            go.name = munin ? "RavenWatch_PerchMunin" : "RavenWatch_PerchHugin";
            go.SetActive(true);
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
            Shared.RemoveExclamation(template, go);
            Size(go, munin, size);
            return go;
        }

        /// <summary>Scales the bird to the game raven's size times this share, whatever it hangs under.</summary>
        private static void Size(GameObject bird, bool munin, float size)
        {
            Raven template = Shoulder.Template(munin);
            Vector3 want = (template != null && template.m_visual != null ? template.m_visual.transform.lossyScale : Vector3.one) * size;
            Vector3 held = bird.transform.parent != null ? bird.transform.parent.lossyScale : Vector3.one;
            bird.transform.localScale = new Vector3(
                want.x / Mathf.Max(0.0001f, Mathf.Abs(held.x)),
                want.y / Mathf.Max(0.0001f, Mathf.Abs(held.y)),
                want.z / Mathf.Max(0.0001f, Mathf.Abs(held.z)));
        }

        /// <summary>
        /// Puts a bird on a seat: under it, facing its way, sized, on the layer given (-1 keeps it),
        /// posed by the perch's paw poses.
        /// </summary>
        internal static GameObject Seat(GameObject bird, Transform seat, bool munin, float size, int layer, float[] pose, float[] stand)
        {
            if (bird == null || seat == null) return null;
            bird.transform.SetParent(seat, false);
            bird.transform.localPosition = Vector3.zero;
            bird.transform.localRotation = Quaternion.Euler(Shoulder.Rotation);
            Size(bird, munin, size);
            if (layer >= 0)
                foreach (Transform t in bird.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            PerchPose pp = bird.GetComponent<PerchPose>();
            if (pp == null) pp = bird.AddComponent<PerchPose>();
            pp.Stand = stand;
            pp.Init(pose);
            return bird;
        }

        /// <summary>A new bird sitting on the seat; null until the game's ravens have loaded.</summary>
        internal static GameObject Sitter(Transform seat, bool munin, float size, int layer, float[] pose, float[] stand)
        {
            return Seat(Body(munin, size), seat, munin, size, layer, pose, stand);
        }

        /// <summary>The bird takes off from the seat and flies away, then is gone.</summary>
        internal static void FlyAway(GameObject body, bool munin, int level, Player owner, Transform seat)
        {
            if (body == null) return;
            // The perch's pose would keep pinning it to the seat.
            foreach (PerchFlight f in body.GetComponents<PerchFlight>()) Object.Destroy(f);
            foreach (PerchLife l in body.GetComponents<PerchLife>()) Object.Destroy(l);
            foreach (PerchPose pp in body.GetComponents<PerchPose>()) Object.Destroy(pp);
            Animator anim = body.GetComponentInChildren<Animator>(true);
            if (anim != null) anim.enabled = true;
            // Towards its owner when there is one, else the way the seat faces.
            Vector3 from = seat != null ? seat.position : body.transform.position;
            Vector3 fwd = owner != null ? owner.transform.position - from : (seat != null ? seat.forward : body.transform.forward);
            fwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            ShoulderFlyOff off = body.AddComponent<ShoulderFlyOff>();
            off.Munin = munin;
            off.Anim = anim;
            off.Fwd = fwd.normalized;
            off.Side = Vector3.Cross(Vector3.up, off.Fwd) * (munin ? -1f : 1f);
            if (Plugin.Instance != null && ShoulderLife.LogLandings)
                Plugin.Instance.Log("Perch: " + Plugin.RavenName(munin) + " (level " + level + ") leaves its perch");
        }

        /// <summary>The bird vanishes the way the game's ravens do.</summary>
        internal static void Puff(GameObject bird, bool munin, string why)
        {
            if (bird == null) return;
            Raven template = Shoulder.Template(munin);
            if (template != null && template.m_despawnEffect != null)
                template.m_despawnEffect.Create(bird.transform.position, bird.transform.rotation, null, 0.6f);
            Hidden.Remove(bird);
            Object.Destroy(bird);
            if (Plugin.Instance != null) Plugin.Instance.Log("Perch: " + Plugin.RavenName(munin) + " vanished — " + why);
        }

        // Renderers hidden here, per bird, so they can be shown again.
        private static readonly Dictionary<GameObject, List<Renderer>> Hidden = new Dictionary<GameObject, List<Renderer>>();
        private static readonly List<Renderer> Buf = new List<Renderer>();

        /// <summary>Hides a bird's renderers, or shows again the ones hidden here.</summary>
        internal static void Reveal(GameObject bird, bool hide)
        {
            if (bird == null) return;
            List<Renderer> list;
            if (!hide)
            {
                if (!Hidden.TryGetValue(bird, out list)) return;
                foreach (Renderer r in list) if (r != null) r.enabled = true;
                Hidden.Remove(bird);
                return;
            }
            if (!Hidden.TryGetValue(bird, out list)) Hidden[bird] = list = new List<Renderer>();
            bird.GetComponentsInChildren<Renderer>(true, Buf);
            foreach (Renderer r in Buf)
            {
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                if (!list.Contains(r)) list.Add(r);
            }
            Buf.Clear();
        }

        /// <summary>A raven let go from a seat, standing there, waiting for its shoulder bird to fly it back.</summary>
        private sealed class Left
        {
            internal long Pid;
            internal bool Munin;
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal GameObject Bird;
            internal float At;
        }

        private static readonly List<Left> Backs = new List<Left>();
        // Shoulder birds handed back just now, left alone by the hiding for a while.
        private static readonly Dictionary<GameObject, float> Returning = new Dictionary<GameObject, float>();

        /// <summary>Remembers where a released raven stands, so its shoulder bird flies back from there.</summary>
        internal static void NoteLeft(long pid, bool munin, Vector3 pos, Quaternion rot, GameObject bird)
        {
            for (int i = Backs.Count - 1; i >= 0; i--)
            {
                if (Backs[i].Pid != pid || Backs[i].Munin != munin) continue;
                if (Backs[i].Bird != null && Backs[i].Bird != bird) Puff(Backs[i].Bird, munin, "let go again before it flew");
                Backs.RemoveAt(i);
            }
            Backs.Add(new Left { Pid = pid, Munin = munin, Pos = pos, Rot = rot, Bird = bird, At = Time.time });
        }

        /// <summary>
        /// The owner's shoulder bird takes over where the raven is: from a seat, or still in the air.
        /// False while there is no shoulder bird to take it.
        /// </summary>
        internal static bool HandBack(long pid, bool munin, Vector3 pos, Quaternion rot, Vector3 vel, bool inAir)
        {
            Player pl = PerchView.PlayerOf(pid);
            GameObject model = pl != null ? Shoulder.ModelOf(pl, munin) : null;
            ShoulderPin pin = model != null ? model.GetComponent<ShoulderPin>() : null;
            if (pin == null || !pin.enabled) return false;
            Returning[model] = Time.time + 4f;
            Animator anim = model.GetComponentInChildren<Animator>(true);
            pin.ArriveFrom(pos, rot, vel, anim != null && anim.isInitialized, inAir);
            // From the air the pin does not show her itself.
            if (inAir) Reveal(model, false);
            return true;
        }

        // ----- every frame -----

        private static int _swept = -1;
        private static float _localAt;
        private static Player _me;
        private static float _meSince;
        private static ZRoutedRpc _rpcOn;
        // Seat tokens already seen on this client, and the perches seen, so only a new sitting flies in.
        private static readonly HashSet<string> Flown = new HashSet<string>();
        private static readonly HashSet<PerchView> Known = new HashSet<PerchView>();
        // Since when a raven's perch, near and loaded around it, has not been there.
        private static readonly Dictionary<string, float> Missing = new Dictionary<string, float>();

        /// <summary>
        /// The perches' upkeep, once a frame however often it is called: the calls registered, the
        /// local ravens' strength and seats, ravens flying in, the shoulder birds hidden or shown,
        /// and released ravens handed back.
        /// </summary>
        internal static void Sweep()
        {
            if (Time.frameCount == _swept) return;
            _swept = Time.frameCount;
            Register();
            Local();
            bool drawn = ZNet.instance == null || !ZNet.instance.IsDedicated();
            if (drawn)
            {
                Arrivals();
                Shoulders();
            }
            Returns();
        }

        private static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _rpcOn)) return;
            _rpcOn = rpc;
            rpc.Register<ZPackage>(SayRpc, OnSay);
            rpc.Register<ZPackage>(TalkRpc, OnTalk);
            rpc.Register<ZPackage>(BrokeRpc, OnBroke);
        }

        /// <summary>The local player's ravens, twice a second: the flag, the strength, and seats squared up.</summary>
        private static void Local()
        {
            if (Time.time < _localAt) return;
            _localAt = Time.time + 0.5f;
            Player me = Player.m_localPlayer;
            if (me != _me)
            {
                _me = me;
                _meSince = Time.time;
                Ready = false;
                FreshDone = false;
            }
            if (me == null) return;
            if (!FreshDone && Time.time - _meSince >= FreshSeconds) FreshDone = true;
            ItemDrop.ItemData h, m;
            RavenItem.Worn(me, out h, out m);
            if (h != null || m != null) Ready = true;
            Mind(me, false, h);
            Mind(me, true, m);
            if (!FreshDone) return;
            // A raven taken off the shoulder has left its perch too.
            bool side;
            foreach (ItemDrop.ItemData item in me.GetInventory().GetAllItems())
                if (!item.m_equipped && On(item) && RavenItem.IsRaven(item, out side)) item.m_customData.Remove(SpotKey);
        }

        private static void Mind(Player me, bool munin, ItemDrop.ItemData item)
        {
            Spot s = Read(item);
            NetFlag.Set(me, Flag(munin), s != null);
            if (s == null) return;
            PerchView v = Find(s.Perch);
            Gain(item, s, v);
            if (!FreshDone) return;
            if (v != null)
            {
                Missing.Remove(s.Token);
                Occupant o = v.At(s.Seat);
                // The record may take a moment to come back from the perch's owner.
                if ((o == null || o.Token != s.Token) && WorldTime.Now - s.Since > 10.0)
                    Home(me, munin, item, "повернувся з жердини");
                return;
            }
            // Near where it sat, with the world there loaded, and still no perch: it is gone.
            if (Vector3.Distance(me.transform.position, s.At) > 16f
                || (ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(s.At)))
            {
                Missing.Remove(s.Token);
                return;
            }
            float since;
            if (!Missing.TryGetValue(s.Token, out since)) Missing[s.Token] = since = Time.time;
            if (Time.time - since < 5f) return;
            Missing.Remove(s.Token);
            Home(me, munin, item, "жердини більше нема — летить до тебе");
        }

        /// <summary>A new sitting whose owner stands near: the raven flies there from the shoulder.</summary>
        private static void Arrivals()
        {
            if (Known.Count > PerchView.All.Count + 32) Known.RemoveWhere(x => x == null);
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.Valid) continue;
                // What already sat there when the perch came into view has not just arrived.
                bool first = Known.Add(v);
                for (int i = 0; i < v.Count; i++)
                {
                    Occupant o = v.At(i);
                    if (o == null || !Flown.Add(o.Token) || first || v.IsHidden(i)) continue;
                    Player pl = PerchView.PlayerOf(o.Pid);
                    GameObject model = pl != null ? Shoulder.ModelOf(pl, o.Munin) : null;
                    if (model == null || Vector3.Distance(pl.transform.position, v.transform.position) >= Reach) continue;
                    Fly(v, i, o, pl, model);
                }
            }
        }

        private static void Fly(PerchView v, int seat, Occupant o, Player owner, GameObject model)
        {
            GameObject body = Body(o.Munin, Shoulder.Scale * Shoulder.SizeFor(o.Level));
            if (body == null) return;
            body.transform.position = model.transform.position;
            body.transform.rotation = model.transform.rotation;
            Outfits.Dress(body, v.Outfit(seat));
            PerchFlight f = body.AddComponent<PerchFlight>();
            f.View = v;
            f.Seat = seat;
            f.Munin = o.Munin;
            f.Owner = owner;
            // The one on the shoulder is the one that left.
            Reveal(model, true);
            v.Incoming(seat, f);
        }

        /// <summary>True while some perch in view shows that raven on a seat.</summary>
        private static bool Seated(long pid, bool munin)
        {
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.Valid) continue;
                int s = v.SeatOf(pid, munin);
                if (s >= 0 && !v.IsHidden(s)) return true;
            }
            return false;
        }

        private static bool Coming(GameObject model, long pid, bool munin)
        {
            float until;
            if (Returning.TryGetValue(model, out until))
            {
                if (Time.time < until) return true;
                Returning.Remove(model);
            }
            foreach (Left b in Backs)
                if (b.Pid == pid && b.Munin == munin) return true;
            return false;
        }

        /// <summary>Shoulder birds of perched ravens stay hidden on every client; the rest are shown again.</summary>
        private static void Shoulders()
        {
            Player me = Player.m_localPlayer;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null) continue;
                foreach (bool munin in new[] { false, true })
                {
                    GameObject model = Shoulder.ModelOf(pl, munin);
                    if (model == null) continue;
                    bool away = pl == me ? On(RavenSeat.On(pl, munin)) : NetFlag.Get(pl, Flag(munin));
                    if (!away) away = Seated(pl.GetPlayerID(), munin);
                    if (Coming(model, pl.GetPlayerID(), munin)) continue;
                    // Hidden again every frame, since a bird's own arrival may show its renderers.
                    if (away) Reveal(model, true);
                    else if (Hidden.ContainsKey(model)) Reveal(model, false);
                }
            }
            // Birds destroyed meanwhile are forgotten.
            if (Hidden.Count > 0 || Returning.Count > 0)
            {
                List<GameObject> gone = null;
                foreach (GameObject g in Hidden.Keys) if (g == null) (gone ??= new List<GameObject>()).Add(g);
                foreach (GameObject g in Returning.Keys) if (g == null) (gone ??= new List<GameObject>()).Add(g);
                if (gone != null) foreach (GameObject g in gone) { Hidden.Remove(g); Returning.Remove(g); }
            }
        }

        /// <summary>Released ravens crouch a moment, then their shoulder bird flies back from where they stood.</summary>
        private static void Returns()
        {
            for (int i = Backs.Count - 1; i >= 0; i--)
            {
                Left b = Backs[i];
                if (b.Bird != null && Time.time - b.At < 0.3f) continue;
                if (HandBack(b.Pid, b.Munin, b.Pos, b.Rot, Vector3.zero, false))
                {
                    if (b.Bird != null) Object.Destroy(b.Bird);
                    Backs.RemoveAt(i);
                }
                else if (Time.time - b.At > 6f)
                {
                    Puff(b.Bird, b.Munin, "no shoulder came to take it back");
                    Backs.RemoveAt(i);
                }
            }
        }

        // ----- perch talk and breakage, to everyone -----

        /// <summary>One line said on a seat, for the other clients to show.</summary>
        internal static void SendSay(ZDOID perch, int seat, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(perch);
            pkg.Write(seat);
            pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SayRpc, pkg);
        }

        /// <summary>A whole exchange between the perch's ravens, for the other clients to play.</summary>
        internal static void SendTalk(ZDOID perch, List<TalkBubble.Line> lines)
        {
            if (ZRoutedRpc.instance == null || lines == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(perch);
            pkg.Write(lines.Count);
            foreach (TalkBubble.Line ln in lines)
            {
                pkg.Write(ln.Munin);
                pkg.Write(ln.Text);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, TalkRpc, pkg);
        }

        /// <summary>The perch was destroyed: its ravens fly home, each on its own owner's client.</summary>
        internal static void Broke(ZDOID perch)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(perch);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, BrokeRpc, pkg);
        }

        private static void OnSay(long sender, ZPackage pkg)
        {
            // The speaker has shown it already.
            if (sender == ZDOMan.GetSessionID()) return;
            PerchView v = Find(pkg.ReadZDOID());
            int seat = pkg.ReadInt();
            string text = pkg.ReadString();
            if (v != null) v.ShowSay(seat, text);
        }

        private static void OnTalk(long sender, ZPackage pkg)
        {
            if (sender == ZDOMan.GetSessionID()) return;
            PerchView v = Find(pkg.ReadZDOID());
            int n = pkg.ReadInt();
            List<TalkBubble.Line> lines = new List<TalkBubble.Line>(n);
            for (int i = 0; i < n; i++) lines.Add(new TalkBubble.Line { Munin = pkg.ReadBool(), Text = pkg.ReadString() });
            Player me = Player.m_localPlayer;
            if (v == null || lines.Count == 0) return;
            // Heard as one's own when one's ravens are the ones talking.
            bool mine = me != null && (v.SeatOf(me.GetPlayerID(), false) >= 0 || v.SeatOf(me.GetPlayerID(), true) >= 0);
            TalkBubble.PlayAt(v, lines, mine);
        }

        private static void OnBroke(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            PerchView v = Find(id);
            if (v != null)
            {
                foreach (bool munin in new[] { false, true })
                {
                    GameObject b = v.Bird(munin);
                    if (b != null) Puff(b, munin, "its perch broke");
                }
            }
            Player me = Player.m_localPlayer;
            if (me == null) return;
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = RavenSeat.On(me, munin);
                Spot s = Read(item);
                if (s != null && s.Perch == id) Home(me, munin, item, "жердину зламано — летить до тебе");
            }
        }
    }

    // The perch pieces go into the network scene before it indexes its prefabs, and onto the
    // hammer when an object database wakes or takes over the menu's lists.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class PerchesScenePatch
    {
        static void Prefix(ZNetScene __instance) { Perches.Register(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class PerchesDbPatch
    {
        static void Postfix(ObjectDB __instance) { Perches.Register(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class PerchesDbCopyPatch
    {
        static void Postfix(ObjectDB __instance) { Perches.Register(__instance); }
    }

    /// <summary>
    /// The perches' upkeep runs with the local player too, so a raven on a perch far away stays
    /// off the shoulder, gathers strength and answers calls when no perch is in view.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class PerchesSweepPatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Perches.Sweep();
        }
    }
}
