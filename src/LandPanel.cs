using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The «Анімації» tab of the test window: how a raven comes down onto the shoulder — the
    /// approach, the hover over the seat, the landing clip and the offsets laid along them — with
    /// test landings, and «Зберегти», which packs it all into the config.
    /// </summary>
    internal class LandPanel : MonoBehaviour
    {
        /// <summary>The packed tuning in the config ("Landing tuning v2"); empty for the built-in values.</summary>
        internal static ConfigEntry<string> Saved;

        /// <summary>One packed number: its key in the saved string and where it lives.</summary>
        private sealed class Knob
        {
            internal string Key;
            internal Func<float> Get;
            internal Action<float> Set;
        }

        private static List<Knob> _knobs;
        /// <summary>
        /// The built-in values, packed before anything is unpacked: the config is bound (and this
        /// type first touched) before Unpack runs.
        /// </summary>
        private static readonly string Built = Pack();

        private Vector2 _scroll;
        private string _note = "";
        private bool _munin;
        private bool _rec;

        private static List<Knob> Knobs
        {
            get
            {
                if (_knobs != null) return _knobs;
                var k = new List<Knob>();
                // The approach and the hover over the seat.
                Add(k, "app.back", () => FlightBody.ApproachBack, v => FlightBody.ApproachBack = v);
                Add(k, "app.up", () => FlightBody.ApproachUp, v => FlightBody.ApproachUp = v);
                Add(k, "app.side", () => FlightBody.ApproachSide, v => FlightBody.ApproachSide = v);
                Add(k, "turnfrom", () => RavenFlight.TurnFrom, v => RavenFlight.TurnFrom = v);
                Add(k, "brake", () => FlightBody.BrakeGain, v => FlightBody.BrakeGain = v);
                Add(k, "above", () => FlightBody.LandAbove, v => FlightBody.LandAbove = v);
                Add(k, "behind", () => FlightBody.LandBehind, v => FlightBody.LandBehind = v);
                Add(k, "out", () => FlightBody.LandOut, v => FlightBody.LandOut = v);
                Add(k, "reach", () => FlightBody.LandReach, v => FlightBody.LandReach = v);
                Add(k, "still", () => FlightBody.HoverStill, v => FlightBody.HoverStill = v);
                Add(k, "turned", () => FlightBody.HoverTurned, v => FlightBody.HoverTurned = v);
                Add(k, "wait", () => FlightBody.HoverWait, v => FlightBody.HoverWait = v);
                Add(k, "turnbelow", () => FlightBody.TurnBelow, v => FlightBody.TurnBelow = v);
                Add(k, "flare", () => RavenFlight.FlareDistance, v => RavenFlight.FlareDistance = v);
                Add(k, "hoverbeat", () => FlightBody.HoverBeat, v => FlightBody.HoverBeat = v);
                // The offsets by distance on the final approach.
                for (int i = 0; i < RavenFlight.FixAt.Length; i++)
                {
                    int j = i;
                    Add(k, "at" + j, () => RavenFlight.FixAt[j], v => RavenFlight.FixAt[j] = v);
                    AddVec(k, "fly" + j, () => RavenFlight.FlyFixes[j], v => RavenFlight.FlyFixes[j] = v);
                }
                // The landing clip and the offsets along it.
                Add(k, "lead", () => ShoulderLife.LandLead, v => ShoulderLife.LandLead = v);
                Add(k, "after", () => ShoulderLife.LandAfter, v => ShoulderLife.LandAfter = v);
                Add(k, "speed", () => ShoulderLife.LandSpeed, v => ShoulderLife.LandSpeed = v);
                Add(k, "blend.land", () => ShoulderLife.BlendLand, v => ShoulderLife.BlendLand = v);
                Add(k, "blend.takeoff", () => ShoulderLife.BlendTakeOff, v => ShoulderLife.BlendTakeOff = v);
                Add(k, "turn", () => ShoulderPin.LandTurnRate, v => ShoulderPin.LandTurnRate = v);
                for (int i = 0; i < ShoulderPin.LandFixes.Length; i++)
                {
                    int j = i;
                    AddVec(k, "fix" + j, () => ShoulderPin.LandFixes[j], v => ShoulderPin.LandFixes[j] = v);
                }
                _knobs = k;
                return k;
            }
        }

        private static void Add(List<Knob> k, string key, Func<float> get, Action<float> set)
        {
            k.Add(new Knob { Key = key, Get = get, Set = set });
        }

        // A point is packed as three numbers: key.x, key.y, key.z.
        private static void AddVec(List<Knob> k, string key, Func<Vector3> get, Action<Vector3> set)
        {
            Add(k, key + ".x", () => get().x, v => { Vector3 p = get(); p.x = v; set(p); });
            Add(k, key + ".y", () => get().y, v => { Vector3 p = get(); p.y = v; set(p); });
            Add(k, key + ".z", () => get().z, v => { Vector3 p = get(); p.z = v; set(p); });
        }

        /// <summary>Every tuned value as "key=value;…", in the invariant culture.</summary>
        internal static string Pack()
        {
            var parts = new List<string>();
            foreach (Knob k in Knobs)
                parts.Add(k.Key + "=" + k.Get().ToString("0.####", CultureInfo.InvariantCulture));
            return string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Puts a packed string back into the landing's values. Empty leaves them as built; an
        /// unknown key or a number that does not read changes nothing.
        /// </summary>
        internal static void Unpack(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return;
            var byKey = new Dictionary<string, Knob>();
            foreach (Knob k in Knobs) byKey[k.Key] = k;
            foreach (string part in packed.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                Knob knob;
                float v;
                if (!byKey.TryGetValue(part.Substring(0, eq).Trim(), out knob)) continue;
                if (!float.TryParse(part.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                knob.Set(v);
            }
            // The clip window hangs on the lead and the after, so the next landing measures the
            // clip again.
            ShoulderLife.ReLand();
        }

        /// <summary>The window is closing: a held landing goes on, a pending nudge is dropped.</summary>
        internal void Closed()
        {
            ShoulderLife.LandHold = false;
            ShoulderLife.LandNudge = 0f;
        }

        internal void Body()
        {
            Player p = Player.m_localPlayer;
            _scroll = GUILayout.BeginScrollView(_scroll);

            GUILayout.Label("<b>Посадка на плече</b>: захід збоку, зависання над плечем, кліп посадки. " +
                "Змінене діє з наступної посадки; «Зберегти» кладе все в конфіг.");
            Live(p, false);
            Live(p, true);

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(!_munin, " Хугін", "Button")) _munin = false;
            if (GUILayout.Toggle(_munin, " Мунін", "Button")) _munin = true;
            _rec = GUILayout.Toggle(_rec, _rec ? " Записувати посадку ✓" : " Записувати посадку", "Button");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Each test sends the chosen raven from 8 m off, 2.5 m up, and lets it fly home.
            if (GUILayout.Button("Посадка ззаду")) Test(p, "behind", new Vector3(0f, 2.5f, -8f));
            if (GUILayout.Button("Посадка спереду")) Test(p, "front", new Vector3(0f, 2.5f, 8f));
            if (GUILayout.Button("Посадка збоку")) Test(p, "side", new Vector3(_munin ? -8f : 8f, 2.5f, 0f));
            if (GUILayout.Button("Прилетіти знову"))
            {
                if (Shoulder.Respawn(p, _munin))
                {
                    // The fly-in brings a new model; the record waits for it.
                    if (_rec) FlightRec.Start(p, _munin, "flyin", true);
                    _note = "Прилітає, як при вході у світ.";
                }
                else _note = "Не вийшло (не на плечі).";
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            ShoulderLife.LandHold = GUILayout.Toggle(ShoulderLife.LandHold,
                ShoulderLife.LandHold ? " ⏸ Посадку стримано" : " ⏸ Стримати посадку", "Button");
            // A nudge moves a landing under way by a twentieth of the clip; it is used up by the next frame.
            if (GUILayout.Button("◀ −5%")) ShoulderLife.LandNudge = -0.05f;
            if (GUILayout.Button("+5% ▶")) ShoulderLife.LandNudge = 0.05f;
            ShoulderLife.LogLandings = GUILayout.Toggle(ShoulderLife.LogLandings,
                ShoulderLife.LogLandings ? " Посадки в лог ✓" : " Посадки в лог", "Button");
            GUILayout.EndHorizontal();
            if (FlightRec.Busy) GUILayout.Label("Запис посадки йде…");
            else if (FlightRec.Last.Length > 0) GUILayout.Label("Останній запис посадки: " + FlightRec.Last + " (config/RavenWatch/rec).");

            GUILayout.Space(6f);
            GUILayout.Label("<b>Захід</b> — точка збоку від плеча, звідки ворон іде на фінал:");
            FlightBody.ApproachBack = FlightPanel.Row("Назад від плеча, м", FlightBody.ApproachBack, -3f, 3f, 0.05f);
            FlightBody.ApproachUp = FlightPanel.Row("Вгору від плеча, м", FlightBody.ApproachUp, 0f, 3f, 0.05f);
            FlightBody.ApproachSide = FlightPanel.Row("Убік від плеча, м", FlightBody.ApproachSide, 0f, 4f, 0.05f);
            RavenFlight.TurnFrom = FlightPanel.Row("Розвертається як ти, ближче, м", RavenFlight.TurnFrom, 1f, 15f, 0.5f);
            FlightBody.BrakeGain = FlightPanel.Row("Гальмування біля цілі", FlightBody.BrakeGain, 0.5f, 8f, 0.1f);

            GUILayout.Space(6f);
            GUILayout.Label("<b>Зависання над плечем</b> — куди цілить на фіналі і коли сідає:");
            FlightBody.LandAbove = FlightPanel.Row("Над сідлом, м", FlightBody.LandAbove, 0f, 1.5f, 0.05f);
            FlightBody.LandBehind = FlightPanel.Row("Позаду сідла, м", FlightBody.LandBehind, -1f, 1.5f, 0.05f);
            FlightBody.LandOut = FlightPanel.Row("Назовні від сідла, м", FlightBody.LandOut, -1f, 1f, 0.05f);
            FlightBody.LandReach = FlightPanel.Row("Сідає ближче ніж, м", FlightBody.LandReach, 0.1f, 1.5f, 0.05f);
            FlightBody.HoverStill = FlightPanel.Row("…і повільніше ніж, м/с", FlightBody.HoverStill, 0.2f, 5f, 0.1f);
            FlightBody.HoverTurned = FlightPanel.Row("…і повернута менш ніж, °", FlightBody.HoverTurned, 5f, 180f, 5f);
            FlightBody.HoverWait = FlightPanel.Row("Або зависла поруч, с", FlightBody.HoverWait, 0.1f, 5f, 0.1f);
            FlightBody.TurnBelow = FlightPanel.Row("Обертається на місці до, м/с", FlightBody.TurnBelow, 0f, 4f, 0.1f);
            RavenFlight.FlareDistance = FlightPanel.Row("Гальмує крилами з, м", RavenFlight.FlareDistance, 0.5f, 8f, 0.1f);
            FlightBody.HoverBeat = FlightPanel.Row("Змахи при гальмуванні ×", FlightBody.HoverBeat, 0.3f, 3f, 0.05f);

            GUILayout.Space(6f);
            GUILayout.Label("<b>Поправки на фіналі</b> за відстанню до сідла (від 6 м — без поправки), " +
                "см вправо/вгору/вперед від твого ходу:");
            float[] at = RavenFlight.FixAt;
            for (int i = 0; i < at.Length; i++)
            {
                // The distances must fall strictly, so each stays between its neighbours.
                float max = i == 0 ? 5.9f : at[i - 1] - 0.1f;
                float min = i == at.Length - 1 ? 0.1f : at[i + 1] + 0.1f;
                at[i] = FlightPanel.Row("Відстань " + (i + 1) + ", м", at[i], min, max, 0.1f);
                RavenFlight.FlyFixes[i] = Vec(RavenFlight.FlyFixes[i], 50f);
            }

            GUILayout.Space(6f);
            GUILayout.Label("<b>Кліп посадки</b>:");
            float lead = ShoulderLife.LandLead, after = ShoulderLife.LandAfter;
            ShoulderLife.LandLead = FlightPanel.Row("Грає до торкання, с", ShoulderLife.LandLead, 0f, 2f, 0.05f);
            ShoulderLife.LandAfter = FlightPanel.Row("Грає після торкання, с", ShoulderLife.LandAfter, 0f, 5f, 0.1f);
            // The played window is measured once per clip; a new lead or after measures it again.
            if (lead != ShoulderLife.LandLead || after != ShoulderLife.LandAfter) ShoulderLife.ReLand();
            ShoulderLife.LandSpeed = FlightPanel.Row("Темп кліпу ×", ShoulderLife.LandSpeed, 0.25f, 3f, 0.05f);
            ShoulderLife.BlendLand = FlightPanel.Row("Перехід у посадку, с", ShoulderLife.BlendLand, 0f, 1.5f, 0.05f);
            ShoulderLife.BlendTakeOff = FlightPanel.Row("Перехід у зліт, с", ShoulderLife.BlendTakeOff, 0f, 1.5f, 0.05f);
            ShoulderPin.LandTurnRate = FlightPanel.Row("Доводить поворот ×", ShoulderPin.LandTurnRate, 0.5f, 4f, 0.1f);

            GUILayout.Space(6f);
            GUILayout.Label("<b>Поправки під час посадки</b> за ходом кліпу, см вправо/вгору/вперед:");
            for (int i = 0; i < ShoulderPin.LandFixes.Length; i++)
            {
                GUILayout.Label("На " + (i * 100 / (ShoulderPin.LandFixes.Length - 1)) + "%:");
                ShoulderPin.LandFixes[i] = Vec(ShoulderPin.LandFixes[i], 30f);
            }
            GUILayout.EndScrollView();

            // Below the scroll view, so the result stays in sight.
            if (_note.Length > 0) GUILayout.Label(_note);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Скинути все"))
            {
                Unpack(Built);
                _note = "Повернуто вбудоване (ще не збережено).";
            }
            if (GUILayout.Button("Зберегти"))
            {
                Saved.Value = Pack();
                _note = "Збережено в конфіг (Landing tuning v2).";
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>What each raven is doing on its way home right now.</summary>
        private static void Live(Player p, bool munin)
        {
            int i = munin ? 1 : 0;
            string name = munin ? "Мунін" : "Хугін";
            GameObject go = p != null ? Shoulder.ModelOf(p, munin) : null;
            if (go == null) { GUILayout.Label($"{name}: не на плечі"); return; }
            ShoulderLife life = go.GetComponent<ShoulderLife>();
            ShoulderPin pin = go.GetComponent<ShoulderPin>();
            if (life != null && life.Landing) { GUILayout.Label($"{name}: посадка {Mathf.RoundToInt(life.LandU * 100f)}%"); return; }
            bool air = go.GetComponent<StrikeFlight>() != null || (pin != null && pin.InAir);
            // The distance noted last stays after she sits; it is shown only while she flies, and
            // below zero means no flight home is noted yet.
            if (!air || RavenFlight.NowDist[i] < 0f) { GUILayout.Label($"{name}: {(air ? "у повітрі" : "сидить")}"); return; }
            GUILayout.Label($"{name}: до сідла {RavenFlight.NowDist[i]:0.00} м · {RavenFlight.NowSpeed[i]:0.0} м/с" +
                (RavenFlight.NowFinal[i] ? " · фінал" : ""));
        }

        /// <summary>The chosen raven flies home from a point in the owner's way, as after a strike.</summary>
        private void Test(Player p, string label, Vector3 local)
        {
            if (p == null) return;
            Quaternion way = Quaternion.LookRotation(Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized, Vector3.up);
            if (!StrikeFlight.TestHome(p, _munin, p.GetHeadPoint() + way * local))
            {
                _note = "Не вийшло (не на плечі, або вже в ударі чи куполі).";
                return;
            }
            if (_rec) FlightRec.Start(p, _munin, label, false);
            _note = (_munin ? "Мунін" : "Хугін") + " летить додому" + (_rec ? ", посадка пишеться." : ".");
        }

        /// <summary>A point as three sliders in centimetres (right, up, forward), kept in metres.</summary>
        private static Vector3 Vec(Vector3 v, float cm)
        {
            v.x = FlightPanel.Row("   вправо, см", v.x * 100f, -cm, cm, 1f) / 100f;
            v.y = FlightPanel.Row("   вгору, см", v.y * 100f, -cm, cm, 1f) / 100f;
            v.z = FlightPanel.Row("   вперед, см", v.z * 100f, -cm, cm, 1f) / 100f;
            return v;
        }
    }
}
