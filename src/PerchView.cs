using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal class PerchView : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every perch that woke with a valid network view, added in Awake and removed in
        /// OnDestroy; a perch whose view was invalid at wake is never listed.
        /// </summary>
        internal static readonly List<PerchView> All = new List<PerchView>();

        internal static float GapSeconds = 40f;
        internal static float TalkMin = 240f;
        internal static float TalkMax = 540f;
        internal static float IdleChance = 0.35f;
        internal static float HearNear = 15f;

        private ZNetView _nv;
        private WsModel _def;
        private Transform[] _seats;
        private GameObject[] _birds;
        private string[] _shown;
        private string[] _hidden;
        private float[] _waitUntil;
        private float[] _staleAt;
        private PerchFlight[] _incoming;
        private float _next;
        private Transform[] _flips;
        private float _envAt;
        private string[] _rawAt;
        private Perches.Occupant[] _occAt;
        private float _speakFree;
        private float[] _faceAt;
        private float _talkAt = -1f;
        private readonly List<string> _recentTalks = new List<string>();
        private string _hover = "";
        private float _hoverAt = -1f;

        internal bool Valid
        {
            get { return _nv != null && _nv.IsValid(); }
        }

        internal bool Owner
        {
            get { return Valid && _nv.IsOwner(); }
        }

        internal ZDOID Id
        {
            get { return Valid ? _nv.GetZDO().m_uid : ZDOID.None; }
        }

        internal int Count
        {
            get { return _seats == null ? 0 : _seats.Length; }
        }

        internal float PerDay
        {
            get { return _def == null ? Perches.DailyCap : _def.PerDay; }
        }

        internal void Env(out bool roof, out int comfort)
        {
            bool r;
            int c;
            if (Valid && Perches.ParseEnv(_nv.GetZDO().GetString("RavenWatch_env", ""), out r, out c))
            {
                roof = r; comfort = c;
                return;
            }
            Perches.Measure(SeatT(0).position, out roof, out comfort);
        }

        internal float Mul()
        {
            bool r;
            int c;
            Env(out r, out c);
            return Perches.Mul(r, c);
        }

        internal string EnvText()
        {
            bool r;
            int c;
            Env(out r, out c);
            return Perches.EnvText(r, c);
        }

        internal Transform SeatT(int i)
        {
            return _seats == null || i < 0 || i >= _seats.Length ? this.transform : _seats[i];
        }

        /// <summary>
        /// The transform everything on a seat parents to.
        /// When the seat is flipped it carries the 180° yaw, so a bird resting there faces the way the seat does.
        /// </summary>
        internal Transform Facing(int i, bool flip)
        {
            Transform s = SeatT(i);
            if (!flip) return s;
            // Built lazily and kept per seat, so each seat gets at most one "flip" child however
            // often it is asked for.
            if (_flips == null) _flips = new Transform[Count];
            // The array is sized by Count before this bound check, so an out-of-range seat falls
            // back to the unflipped transform.
            if (i < 0 || i >= Count) return s;
            if (_flips[i] == null)
            {
                Transform t = new GameObject("flip").transform;
                t.SetParent(s, false);
                t.localRotation = Quaternion.Euler(0f, 180f, 0f);
                _flips[i] = t;
            }
            return _flips[i];
        }

        /// <summary>
        /// Turns a raven round to the nearest player behind it, its owner first,
        /// chosen continuously rather than at the moment of sitting, unless a wall is in the way.
        /// </summary>
        private void FaceNearest()
        {
            if (_faceAt == null)
            {
                _faceAt = new float[Count];
                // Staggered first checks: with FaceEvery of 2, seat 0 first looks at 1, seat 1 at
                // 2, seat 2 at 3, so seats don't all turn on the same poll.
                for (int v = 0; v < Count; v++) _faceAt[v] = Time.time + PerchLife.FaceEvery * (0.5f + 0.5f * v);
            }
            for (int i = 0; i < Count; i++)
            {
                if (Time.time < _faceAt[i]) continue;
                _faceAt[i] = Time.time + PerchLife.FaceEvery;
                Perches.Occupant o = At(i);
                if (o == null || _birds[i] == null) continue;
                PerchLife life = _birds[i].GetComponent<PerchLife>();
                if (life == null || !life.CanTurn) continue;

                Transform seat = Facing(i, o.Flip);
                Player near = null;
                float dist = PerchLife.FaceNear;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    float dd = Vector3.Distance(p.transform.position, seat.position);
                    // The raven's own player wins outright once within FaceNear, even if someone
                    // else stands closer.
                    if (p.GetPlayerID() == o.Pid && dd <= PerchLife.FaceNear) { near = p; break; }
                    if (dd < dist)
                    {
                        dist = dd;
                        near = p;
                    }
                }
                if (near == null) continue;

                Vector3 to = near.transform.position - seat.position;
                Vector3 ahead = seat.forward;
                to.y = 0f;
                ahead.y = 0f;
                // Under 0.1 flat metres away the direction is too unstable to normalize usefully.
                if (to.sqrMagnitude < 0.01f) continue;
                // Only a player behind the bird asks for a turn: the dot of the flat directions
                // must be at or below -0.2, roughly more than 100° off its facing.
                if (Vector3.Dot(to.normalized, ahead.normalized) > -0.2f) continue;
                // The wall is tested in the flipped direction, the way the bird would face after
                // turning.
                if (Perches.WallAhead(this, i, !o.Flip)) continue;
                Perches.RequestTurn(this, i);
            }
        }

        /// <summary>
        /// The raven on another seat of this perch, null when the seat is alone.
        /// </summary>
        internal Transform Neighbour(int seat)
        {
            for (int j = 0; j < Count; j++)
                if (j != seat && _birds[j] != null) return _birds[j].transform;
            return null;
        }

        /// <summary>A raven is flying in to this seat; whatever was drawn there goes.</summary>
        internal void Incoming(int seat, PerchFlight f)
        {
            // Whatever was drawn goes and the seat shows the current record, so Update won't treat
            // this arrival as a change and redraw over the incoming flight.
            _incoming[seat] = f;
            Kill(seat);
            _hidden[seat] = null;
            Perches.Occupant o = At(seat);
            _shown[seat] = o != null ? o.Raw : "";
        }

        /// <summary>
        /// True while the seat's current occupant is kept from being drawn here.
        /// </summary>
        internal bool IsHidden(int seat)
        {
            Perches.Occupant o = At(seat);
            // Hiding is tied to the exact record string, so a new occupant or any rewrite of the
            // seat lifts it without anyone clearing it.
            return o != null && _hidden[seat] == o.Raw;
        }

        /// <summary>
        /// True while the given peer owns this perch.
        /// </summary>
        internal bool HeldBy(long uid) { return Valid && _nv.GetZDO().GetOwner() == uid; }

        /// <summary>
        /// An approach has landed.
        /// </summary>
        internal void Landed(int seat, GameObject bird)
        {
            _incoming[seat] = null;
            // Both waits are dropped so the next Update handles the seat at once instead of after
            // the 0.25 s poll gap.
            _waitUntil[seat] = 0f;
            _next = 0f;
            Draw(seat, bird);
            PerchLife a = _birds[seat] != null ? _birds[seat].GetComponent<PerchLife>() : null;
            if (a != null) a.JustLanded();
        }

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _def = Perches.DefOf(Utils.GetPrefabName(this.gameObject));

            List<Transform> seats = new List<Transform>();
            // Seats are found as seat_0, seat_1 … and the search stops at the first missing index,
            // so a gap in the numbering hides every seat after it.
            for (int i = 0; ; i++)
            {
                Transform s = this.transform.Find("seat_" + i);
                if (s == null) break;
                seats.Add(s);
            }
            _seats = seats.ToArray();
            _birds = new GameObject[_seats.Length];
            _shown = new string[_seats.Length];
            _hidden = new string[_seats.Length];
            _waitUntil = new float[_seats.Length];
            _staleAt = new float[_seats.Length];
            _incoming = new PerchFlight[_seats.Length];
            // _shown starts as "" to match an empty seat read back from the ZDO, so empty seats
            // don't count as changed on the first poll.
            for (int i = 0; i < _seats.Length; i++)
            {
                _shown[i] = "";
                _hidden[i] = null;
            }

            // The per-seat arrays exist even for an invalid view, so the drawing code can index
            // them; RPC, break hook and the All list need a live view.
            if (!Valid) return;
            _nv.Register<int, string>("RavenWatch_PerchSeat", OnSeat);

            WearNTear wnt = GetComponent<WearNTear>();
            // Appended to any existing handler rather than replacing it.
            if (wnt != null) wnt.m_onDestroyed = (System.Action)System.Delegate.Combine(wnt.m_onDestroyed, (System.Action)Broken);

            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_birds != null)
            {
                foreach (GameObject b in _birds)
                    if (b != null) Destroy(b);
            }
        }

        private void Broken()
        {
            // Only the owner reports the break, so it is reported once, not by every peer.
            if (Owner) Perches.Broke(_nv.GetZDO().m_uid);
        }

        // ----- seats as the owner writes them -----

        /// <summary>
        /// The occupant of a seat, parsed once per change rather than on every poll.
        /// The seat string is kept, so a value unchanged by reference does not parse again.
        /// </summary>
        internal Perches.Occupant At(int i)
        {
            if (!Valid || i < 0 || i >= Count) return null;
            if (_rawAt == null)
            {
                _rawAt = new string[Count];
                _occAt = new Perches.Occupant[Count];
            }
            string raw = _nv.GetZDO().GetString(Perches.SeatKey(i), "");
            // The reference test is the cheap path for an unchanged string; the value test still
            // catches an equal string read back as a new instance, so Parse runs only when the
            // text really differs.
            if (!ReferenceEquals(raw, _rawAt[i]) && raw != _rawAt[i])
            {
                _rawAt[i] = raw;
                _occAt[i] = Perches.Parse(raw);
            }
            return _occAt[i];
        }

        /// <summary>
        /// The seat occupied by that player as that raven, or -1.
        /// </summary>
        internal int SeatOf(long pid, bool munin)
        {
            for (int i = 0; i < Count; i++)
            {
                Perches.Occupant o = At(i);
                if (o != null && o.Pid == pid && o.Munin == munin) return i;
            }
            return -1;
        }

        /// <summary>
        /// A seat no one holds, of several at the same chance rather than the first one,
        /// or -1 when all are taken.
        /// </summary>
        internal int FreeSeat()
        {
            int seen = 0;
            int pick = -1;
            for (int i = 0; i < Count; i++)
            {
                if (At(i) != null) continue;
                // Reservoir pick: the k-th free seat replaces the choice with chance 1/k, so with
                // three free seats each ends up chosen one time in three, in a single pass.
                if (Random.Range(0, ++seen) == 0) pick = i;
            }
            return pick;
        }

        internal void Send(int seat, string data)
        {
            if (Valid) _nv.InvokeRPC("RavenWatch_PerchSeat", seat, data);
        }

        internal string Outfit(int seat)
        {
            return Valid ? _nv.GetZDO().GetString(Perches.SeatKey(seat) + "o", "") : "";
        }

        /// <summary>The drawn bird of one side, if one sits here.</summary>
        internal GameObject Bird(bool munin)
        {
            for (int i = 0; i < Count; i++)
            {
                Perches.Occupant o = At(i);
                if (o != null && o.Munin == munin && _birds[i] != null) return _birds[i];
            }
            return null;
        }

        /// <summary>
        /// Where a line of chatter comes from, above the ravens rather than above one of them.
        /// </summary>
        internal Vector3 TalkPoint()
        {
            float y = this.transform.position.y;
            for (int i = 0; i < Count; i++) y = Mathf.Max(y, SeatT(i).position.y);
            Vector3 p = this.transform.position;
            p.y = y + 0.6f;
            return p;
        }

        /// <summary>
        /// One line from one raven, composed by the perch's owner, shown here and sent to everyone.
        /// </summary>
        internal void Say(int seat, string tag, Dictionary<string, string> extra, float chance)
        {
            // Only the owner composes lines; the rest get them through SendSay.
            if (!Owner || Time.time < _speakFree || Random.value > chance) return;
            // One bubble at a time.
            if (TalkBubble.PlayingAt(this)) return;
            if (Plugin.Instance == null) return;
            // A dedicated server has no one to show a bubble to.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            Perches.Occupant o = At(seat);
            if (o == null || _birds[seat] == null) return;
            string text = Composer.ComposePerch(Plugin.Instance.PhraseDir, o.Munin, tag,
                o.Level, o.Name, o.Female, extra);
            if (string.IsNullOrEmpty(text)) return;

            // The next line waits for this one to be read plus GapSeconds, 40 s by default.
            _speakFree = Time.time + GapSeconds + RavenSpeech.ReadSeconds(text);
            ShowSay(seat, text);
            Perches.SendSay(Id, seat, text);
        }

        /// <summary>
        /// The local pose and bubble for a line spoken on a seat.
        /// </summary>
        internal void ShowSay(int seat, string text)
        {
            Perches.Occupant o = At(seat);
            GameObject body = seat >= 0 && seat < Count ? _birds[seat] : null;
            if (o == null || body == null) return;

            Player me = Player.m_localPlayer;
            // Other players' ravens are labelled with their owner's name; your own raven shows
            // only its raven name.
            string who = Plugin.RavenName(o.Munin) + (me != null && o.Pid != me.GetPlayerID() && o.Name.Length > 0
                ? " · " + o.Name : "");
            float seconds = RavenSpeech.ReadSeconds(text);
            RavenSpeech.Show(body, new Vector3(0f, 0.35f, 0f), 30f, seconds, o.Munin, who, text, false);

            PerchLife life = body.GetComponent<PerchLife>();
            // The speaking pose lasts 60% of the reading time.
            if (life != null) life.Speak(seconds * 0.6f);
            PerchLife near = Neighbour(seat) != null ? Neighbour(seat).GetComponent<PerchLife>() : null;
            if (near != null) near.Listen(body.transform, seconds);
        }

        /// <summary>
        /// Tells the bird of one side to speak, and the bird beside it to listen.
        /// </summary>
        internal void Speaking(bool munin, float seconds)
        {
            GameObject self = Bird(munin);
            GameObject other = Bird(!munin);
            PerchLife l = self != null ? self.GetComponent<PerchLife>() : null;
            PerchLife o = other != null ? other.GetComponent<PerchLife>() : null;
            if (l != null)
            {
                l.Speak(seconds);
                if (other != null) l.Listen(other.transform, seconds);
            }
            if (o != null && self != null) o.Listen(self.transform, seconds);
        }

        /// <summary>
        /// A rare exchange between the ravens sharing this perch, when both are there, else one idle line.
        /// </summary>
        private void Chatter()
        {
            if (_talkAt < 0f)
            {
                // The first talk comes sooner than later ones: from 96 to 324 s with the default
                // 240–540, then every 240–540 s.
                _talkAt = Time.time + Random.Range(TalkMin * 0.4f, TalkMax * 0.6f);
                return;
            }
            if (Time.time < _talkAt) return;
            // The timer is rescheduled before the checks below, so a skipped turn waits a full
            // interval and isn't retried every poll.
            _talkAt = Time.time + Random.Range(TalkMin, TalkMax);
            if (Time.time < _speakFree || TalkBubble.PlayingAt(this)) return;
            if (Plugin.Instance == null) return;

            // Only out loud to someone listening.
            Player listener = null;
            Player owner = null;
            float hear = HearNear;
            Perches.Occupant hu = null;
            Perches.Occupant mu = null;
            int hi = -1;
            int mi = -1;
            for (int i = 0; i < Count; i++)
            {
                Perches.Occupant t = At(i);
                if (t == null || _birds[i] == null) continue;
                PerchLife l = _birds[i].GetComponent<PerchLife>();
                // Only calm birds take part; if two calm birds share a side, the last seat found
                // counts.
                if (l == null || !l.Calm) continue;
                if (t.Munin) { mu = t; mi = i; }
                else { hu = t; hi = i; }
            }
            if (hu == null && mu == null) return;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float dd = Vector3.Distance(p.transform.position, this.transform.position);
                if (dd < hear)
                {
                    hear = dd;
                    listener = p;
                }
            }
            // Nobody living within HearNear of the perch: nothing is said.
            if (listener == null) return;

            Perches.Occupant tended = hu != null ? hu : mu;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == tended.Pid) owner = p;

            // Only when both ravens are present does talk ever run between them, which here means the same
            // person carrying both.
            if (hu != null && mu != null && hu.Pid == mu.Pid)
            {
                string person = null;
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && p.GetPlayerID() != hu.Pid
                        && Vector3.Distance(p.transform.position, this.transform.position) < HearNear)
                    { person = p.GetPlayerName(); break; }

                List<TalkBubble.Line> bb = null;
                // Topics are tried in order until one yields lines; "perch" is always last, so
                // there is a final fallback.
                foreach (string reason in TalkReasons(hu, mu, person))
                {
                    bb = RavenTalk.PerchTalk(reason, hu.Level, mu.Level, hu.Name,
                    hu.Female, person, _recentTalks);
                    if (bb != null) break;
                }
                if (bb != null)
                {
                    float seconds = 0f;
                    foreach (TalkBubble.Line ln in bb) seconds += TalkBubble.Pace(ln.Text);
                    // The exchange's whole length, summed per line, blocks any other line until it
                    // ends, plus the gap.
                    _speakFree = Time.time + seconds + GapSeconds;
                    TalkBubble.PlayAt(this, bb, owner == Player.m_localPlayer);
                    Perches.SendTalk(Id, bb);
                    return;
                }
            }

            // One only, the other is not there to reply.
            int own = hu != null && (mu == null || Random.value < 0.5f) ? hi : mi;
            Say(own, "perch_idle", null, IdleChance);
        }

        /// <summary>
        /// What there is to say between two ravens sitting together: a few of the topics that fit
        /// the weather, the hour and the company, with plain perch talk last.
        /// </summary>
        private List<string> TalkReasons(Perches.Occupant h, Perches.Occupant m, string friend)
        {
            List<string> r = new List<string>();
            string env = EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null
                ? EnvMan.instance.GetCurrentEnvironment().m_name.ToLowerInvariant() : "";
            float tod = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
            bool sheltered;
            int comfort;
            Env(out sheltered, out comfort);

            if (env.Contains("thunder") || env.Contains("storm")) r.Add("storm");
            if (env.Contains("snow")) r.Add("snow");
            if (env.Contains("rain")) r.Add("rain");
            if (env.Contains("mist") || env.Contains("fog")) r.Add("fog");
            // Day fractions 0.22–0.34 and 0.72–0.84 count as dawn and dusk.
            if (tod >= 0.22f && tod < 0.34f) r.Add("dawn");
            if (tod >= 0.72f && tod < 0.84f) r.Add("dusk");
            if (EnvMan.IsNight()) r.Add("night");
            if (sheltered && comfort >= 5) r.Add("rest");
            if (friend != null) r.Add("friend");
            if (h.Level - m.Level >= 2) r.Add("gap_h");
            else if (m.Level - h.Level >= 2) r.Add("gap_m");
            // Each matched topic survives with chance 0.45, so exchanges vary even in the same
            // weather.
            r.RemoveAll(x => Random.value > 0.45f);
            r.Add(Random.value < 0.5f ? "perch" : "idle");
            r.Add("perch");
            return r;
        }

        /// <summary>Sends the seat's raven off and asks for the seat to be cleared.</summary>
        internal void Depart(int seat, string token)
        {
            if (seat >= 0 && seat < Count)
            {
                Perches.Occupant o = At(seat);
                if (o != null && o.Token == token)
                {
                    FlyAway(seat, o);
                    // Hidden at once so Update doesn't redraw the raven in the time before the
                    // owner clears the seat.
                    _hidden[seat] = o.Raw;
                }
            }
            // Sent even when the local token doesn't match; the owner checks the token again
            // before clearing.
            Send(seat, "!" + token);
        }

        /// <summary>
        /// Whether the occupant with this token was sent off rather than let go.
        /// </summary>
        private bool Departed(int seat, string token)
        {
            // An empty token never matches, so a cleared or unset departure key can't mark a seat
            // as sent off.
            return Valid && token.Length > 0 && _nv.GetZDO().GetString(Perches.SeatKey(seat) + "g", "") == token;
        }

        /// <summary>
        /// Sends the seat's raven, drawn or still flying in, off and away.
        /// </summary>
        private void FlyAway(int seat, Perches.Occupant o)
        {
            PerchFlight flying = _incoming[seat];
            GameObject body = flying != null ? flying.gameObject : _birds[seat];
            // Both are forgotten before flying off, so Update won't destroy or redraw the body
            // taking off.
            _incoming[seat] = null;
            _birds[seat] = null;
            if (body == null) return;
            Perches.FlyAway(body, o.Munin, o.Level, PlayerOf(o.Pid), Facing(seat, o.Flip));
        }

        // ----- the owner's view: who sits where -----

        /// <summary>Lets the seat go, handing its raven back, and asks for the seat to be cleared.</summary>
        internal void Release(int seat, string token)
        {
            if (seat >= 0 && seat < Count)
            {
                Perches.Occupant o = At(seat);
                if (o != null && o.Token == token)
                {
                    PerchFlight flying = _incoming[seat];
                    if (flying != null)
                    {
                        // The one that had not finished flying turns around instead.
                        flying.TurnBack(o.Pid, o.Munin);
                        _incoming[seat] = null;
                    }
                    else HandOver(seat, o);
                    _hidden[seat] = o.Raw;
                }
            }
            // The "-" prefix is a release, as against "!" for a departure in OnSeat.
            Send(seat, "-" + token);
        }

        private void OnSeat(long sender, int seat, string data)
        {
            // The owner alone writes the seat the perch reads.
            if (!Owner || seat < 0 || seat >= Count || data == null) return;
            ZDO zdo = _nv.GetZDO();
            Perches.Occupant cur = At(seat);

            // A departure is kept as its own key rather than as extra text on the seat,
            // so a flight in progress can tell being sent off from being let go.
            if (data.StartsWith("-") || data.StartsWith("!"))
            {
                string tok = data.Substring(1);
                // A clear needs the sender to be allowed and the exact token now on the seat, so a
                // late request can't clear a later occupant.
                if (!Perches.MayChange(sender, cur) || cur == null || cur.Token != tok) return;
                if (data[0] == '!') zdo.Set(Perches.SeatKey(seat) + "g", tok);
                ClearIf(seat, tok);
                return;
            }
            // A landing comes with the outfit it shows, on the second line.
            string[] wire = data.Split('\n');
            Perches.Occupant o = Perches.Parse(wire[0]);
            if (o == null) return;
            if (cur == null)
            {
                // Taken only by the peer named in it, when it names one.
                if (o.Uid != 0 && o.Uid != sender) return;
            }
            else
            {
                // A seat already taken is only ever changed by the one who holds it.
                if (cur.Token != o.Token) return;
                // Holder, player, peer and side must all stay the same; only fields like Flip may
                // change.
                if (!Perches.MayChange(sender, cur) || o.Pid != cur.Pid || o.Uid != cur.Uid || o.Munin != cur.Munin) return;
            }
            zdo.Set(Perches.SeatKey(seat), wire[0]);
            // The outfit is always rewritten with the record so no stale outfit is left on the
            // seat.
            zdo.Set(Perches.SeatKey(seat) + "o", wire.Length > 1 ? wire[1] : "");
        }

        /// <summary>
        /// Empties a seat, if it still holds that token.
        /// </summary>
        internal void ClearIf(int seat, string token)
        {
            // The record and the outfit it came with go together.
            Perches.Occupant cur = At(seat);
            if (cur == null || cur.Token != token) return;
            ZDO zdo = _nv.GetZDO();
            zdo.Set(Perches.SeatKey(seat), "");
            zdo.Set(Perches.SeatKey(seat) + "o", "");
        }

        // ----- drawing the occupant of each seat -----

        private Vector3 Pos(int seat)
        {
            return _birds[seat] != null ? _birds[seat].transform.position : SeatT(seat).position;
        }

        /// <summary>
        /// Removes the raven drawn on a seat.
        /// </summary>
        private void Kill(int seat)
        {
            if (_birds[seat] != null) Destroy(_birds[seat]);
            _birds[seat] = null;
        }

        /// <summary>
        /// Notes the raven as left where it stood, so it can be put back on its owner's shoulder.
        /// </summary>
        private void HandOver(int seat, Perches.Occupant o)
        {
            GameObject bird = _birds[seat];
            _birds[seat] = null;
            if (bird == null)
            {
                // With nothing drawn the hand-back starts from the seat, turned by the shoulder
                // rotation.
                Perches.NoteLeft(o.Pid, o.Munin,
                    SeatT(seat).position, SeatT(seat).rotation * Quaternion.Euler(Shoulder.Rotation), null);
                return;
            }
            Perches.NoteLeft(o.Pid, o.Munin, bird.transform.position, bird.transform.rotation, bird);
            PerchLife life = bird.GetComponent<PerchLife>();
            if (life != null)
            {
                life.Crouch();
                // Cut from the perch so the bird no longer acts on this seat.
                life.View = null;
            }
        }

        /// <summary>
        /// Passes the raven back to whoever picked it, standing where it is rather than flying there.
        /// </summary>
        internal Vector3 Give(int seat, out Quaternion rot, out GameObject bird)
        {
            rot = _birds[seat] != null ? _birds[seat].transform.rotation
                : SeatT(seat).rotation * Quaternion.Euler(Shoulder.Rotation);
            Vector3 p = Pos(seat);

            Perches.Occupant o = At(seat);
            // Hidden so the seat isn't redrawn while the record still names the lifted raven.
            _hidden[seat] = o != null ? o.Raw : null;
            bird = _birds[seat];
            _birds[seat] = null;
            if (_incoming[seat] != null)
            {
                // The lifted one is the one still flying in, when there is one.
                bird = _incoming[seat].gameObject;
                p = bird.transform.position;
                rot = bird.transform.rotation;
                _incoming[seat] = null;
            }
            return p;
        }

        private void Update()
        {
            // Runs each frame on every perch; the work after it is limited to once per 0.25 s.
            Perches.Sweep();
            if (!Valid || Time.time < _next) return;
            _next = Time.time + 0.25f;
            if (Owner) { FaceNearest(); Chatter(); }

            // Recomputed now and then rather than only on sitting, so changing the room changes
            // what the bird quotes. Written only on change.
            if (Owner && Time.time >= _envAt)
            {
                // Measured at most every 30 s, and written only when changed to avoid needless
                // network traffic.
                _envAt = Time.time + 30f;
                bool r;
                int c;
                Perches.Measure(SeatT(0).position, out r, out c);
                string now = (r ? "1" : "0") + "|" + c;
                if (_nv.GetZDO().GetString("RavenWatch_env", "") != now) _nv.GetZDO().Set("RavenWatch_env", now);
            }

            Player me = Player.m_localPlayer;
            for (int i = 0; i < Count; i++)
            {
                Perches.Occupant o = At(i);
                string raw = o != null ? o.Raw : "";
                // The last drawn record is parsed only when it differs from the current one.
                Perches.Occupant p = raw != _shown[i] ? Perches.Parse(_shown[i]) : null;
                // An incoming flight is cancelled only when the token changed; the same token with
                // a new flip keeps it flying.
                if (_incoming[i] != null && raw != _shown[i] && (o == null || p == null || o.Token != p.Token))
                {
                    // Gone before it landed: sent off, turned back to its owner, or never meant for here.
                    if (p != null && Departed(i, p.Token)) FlyAway(i, p);
                    else if (p != null) _incoming[i].TurnBack(p.Pid, p.Munin);
                    else Destroy(_incoming[i].gameObject);
                    _incoming[i] = null;
                }
                // The same occupant, only turned the other way.
                if (o != null && p != null && o.Token == p.Token && o.Flip != p.Flip && _birds[i] != null)
                {
                    PerchLife life = _birds[i].GetComponent<PerchLife>();
                    if (life != null) life.TurnTo(Facing(i, o.Flip));
                    else _birds[i].transform.SetParent(Facing(i, o.Flip), false);
                    // Marked as shown here so the change block below doesn't destroy and redraw a
                    // bird that only turned.
                    _shown[i] = raw;
                }
                if (raw != _shown[i])
                {
                    Perches.Occupant was = Perches.Parse(_shown[i]);
                    if (was != null && _birds[i] != null && Departed(i, was.Token))
                    {
                        FlyAway(i, was);
                    }
                    else if (was != null && _birds[i] != null)
                    {
                        Player holder = PlayerOf(was.Pid);
                        // Within Reach of its player the bird is handed back; otherwise it
                        // vanishes in a puff.
                        if (holder != null && Vector3.Distance(holder.transform.position, this.transform.position) < Perches.Reach)
                        {
                            HandOver(i, was);
                        }
                        else
                        {
                            Perches.Puff(_birds[i], was.Munin, "its seat freed, its owner not near");
                            _birds[i] = null;
                        }
                    }
                    Kill(i);
                    _shown[i] = raw;
                    // A hide aimed at an older record ends once the seat changes.
                    if (_hidden[i] != raw) _hidden[i] = null;
                    if (o != null && _incoming[i] == null)
                    {
                        // Waited on briefly where the owner stands near with the raven on them,
                        // so it can fly over rather than pop up on the seat.
                        Player q = PlayerOf(o.Pid);
                        // Wait up to 6 s for a flight in, else draw at once; the flight's Landed
                        // call clears the wait.
                        _waitUntil[i] = q != null
                            && Shoulder.ModelOf(q, o.Munin) != null
                            && Vector3.Distance(q.transform.position, this.transform.position) < Perches.Reach
                            ? Time.time + 6f : 0f;
                    }
                }
                // The second test catches a flight object Unity destroyed but which still holds a
                // reference.
                if (_incoming[i] == null || !_incoming[i])
                {
                    _incoming[i] = null;
                }

                bool mine = o != null && me != null && o.Pid == me.GetPlayerID();
                // Your own seats are never cleared this way, even if your peer looks offline.
                if (o != null && !mine && !Perches.Online(o.Uid) && PlayerOf(o.Pid) == null)
                {
                    // Its owner left the game: the raven goes, and the perch's owner clears the seat.
                    if (_birds[i] != null)
                    {
                        Perches.Puff(_birds[i], o.Munin, "its owner left the game");
                        _birds[i] = null;
                    }
                    _hidden[i] = raw;
                    // Non-owners only hide the bird; clearing stays with the owner.
                    if (Owner) ClearIf(i, o.Token);
                    continue;
                }
                if (o != null && _birds[i] == null && _incoming[i] == null && _hidden[i] != raw && Time.time >= _waitUntil[i])
                {
                    Draw(i);
                }
                // A seat of our own whose token we no longer hold is let go.
                if (mine && (Perches.Ready || Perches.FreshDone) && Time.time >= _staleAt[i])
                {
                    _staleAt[i] = Time.time + 5f;
                    if (!Perches.HasToken(me, o.Token))
                    {
                        if (_birds[i] != null)
                        {
                            Kill(i);
                            _hidden[i] = raw;
                        }
                        Send(i, "-" + o.Token);
                    }
                }
            }
        }

        internal static Player PlayerOf(long pid)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == pid) return p;
            return null;
        }

        private void Draw(int seat)
        {
            Draw(seat, null);
        }

        /// <summary>
        /// Draws a seat's occupant, on the raven that just landed there or on a new one.
        /// </summary>
        private void Draw(int seat, GameObject bird)
        {
            Perches.Occupant o = At(seat);
            // On a server, for an empty seat, or a hidden record, a raven that just landed is
            // puffed away, not left unowned.
            if ((ZNet.instance != null && ZNet.instance.IsDedicated()) || o == null || _hidden[seat] == o.Raw)
            {
                if (bird != null) Perches.Puff(bird, o != null && o.Munin, "landed on a seat no longer its own");
                return;
            }
            Kill(seat);
            float size = Shoulder.Scale * Shoulder.SizeFor(o.Level);
            GameObject body = bird != null
                ? Perches.Seat(bird, Facing(seat, o.Flip), o.Munin, size, -1, _def != null ? _def.Pose : null, _def != null ? _def.Stand : null)
                : Perches.Sitter(Facing(seat, o.Flip), o.Munin, size, -1, _def != null ? _def.Pose : null, _def != null ? _def.Stand : null);
            if (body == null) return;

            _birds[seat] = body;
            // The life and pose are linked to each other in both directions; drawing again first
            // kills the old body.
            PerchLife life = body.AddComponent<PerchLife>();
            life.Munin = o.Munin;
            life.Level = o.Level;
            life.Owner = o.Pid;
            life.View = this;
            life.Seat = seat;
            PerchPose pose = body.GetComponent<PerchPose>();
            if (pose != null)
            {
                pose.Life = life;
                life.Pose = pose;
            }
            Outfits.Dress(body, Outfit(seat));
        }

        // ----- hover and use -----

        public string GetHoverName()
        {
            return _def == null ? "Жердина" : _def.Name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // Hover text is cached for 0.25 s, since it walks all seats and players each time.
            if (Time.time - _hoverAt < 0.25f) return _hover;
            _hoverAt = Time.time;
            _hover = MakeHover();
            return _hover;
        }

        private string MakeHover()
        {
            if (!Valid) return "";
            StringBuilder sb = new StringBuilder(GetHoverName());
            sb.Append("\n<color=#9A9A9A>").Append(EnvText()).Append(" · норма ").Append(Mathf.RoundToInt(PerDay)).Append(" на день</color>");

            Player me = Player.m_localPlayer;
            for (int i = 0; i < Count; i++)
            {
                Perches.Occupant o = At(i);
                if (o == null || (me != null && o.Pid == me.GetPlayerID())) continue;
                sb.Append("\n<color=#9A9A9A>").Append(Plugin.RavenName(o.Munin)).Append(" гравця ").Append(o.Name).Append("</color>");
            }

            foreach (bool munin in new[] { false, true })
            {
                string key = munin
                    ? "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                    : "[<color=yellow><b>$KEY_Use</b></color>] ";
                ItemDrop.ItemData held = Perches.MineOn(me, this, munin);
                if (held != null)
                {
                    string state = StateOf(me.GetPlayerID(), munin);
                    sb.Append('\n').Append(key).Append("Забрати ").Append(Plugin.RavenName(munin)).Append("а <color=#9A9A9A>(")
                        .Append(state.Length > 0 ? state + ", " : "").Append(Perches.DayText(held)).Append(")</color>");
                    continue;
                }
                ItemDrop.ItemData item;
                string why = Perches.WhyNot(me, munin, out item);
                if (item == null) continue;
                // A free seat is checked only when nothing else blocks seating.
                if (why == null && FreeSeat() < 0) why = "нема місця";
                sb.Append('\n').Append(key).Append("Посадити ").Append(Plugin.RavenName(munin)).Append('а');
                if (why != null) sb.Append(" <color=#9A9A9A>— ").Append(why.TrimEnd('.')).Append("</color>");
            }

            return Localization.instance == null ? sb.ToString() : Localization.instance.Localize(sb.ToString());
        }

        private string StateOf(long pid, bool munin)
        {
            int seat = SeatOf(pid, munin);
            PerchLife life = seat >= 0 && _birds[seat] != null ? _birds[seat].GetComponent<PerchLife>() : null;
            return life != null ? life.State() : "";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            // Only the local player's short press counts; holding down does nothing.
            if (hold || p == null || p != Player.m_localPlayer || !Valid) return false;
            ItemDrop.ItemData held = Perches.MineOn(p, this, alt);
            if (held != null) Perches.CallBack(p, this, alt, held);
            else Perches.Sit(p, this, alt);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
