/*
 * Works out how far a bird perched on a player's shoulder should be raised or lowered so it sits
 * on top of whatever the player is wearing. Lift is the entry point. It keeps a per-player cache
 * tied to a signature of the worn renderers, and calls Measure only when that signature changes or
 * a reset is requested. Measure walks the meshes returned by Worn: it first drops a vertical line
 * through the seat onto their triangles via UnderSeat, then falls back to the highest vertex in
 * nested columns around the seat, and finally to ByGear's estimate from the chest and shoulder
 * items. Every result is clamped to MinLift..MaxLift, and the static mesh buffers are shared by
 * all players' measurements.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Подгонка высоты посадки ворона на плече под надетые вещи игрока.
    // Сначала луч вниз по граням одетых мешей над точкой посадки, затем
    // колонка вершин вокруг этой точки, а если ничего не нашлось — оценка
    // по типу нагрудника и плаща.
    internal static class ShoulderFit
    {
        internal static bool On = true;
        /// <summary>
        /// Column radii in metres, smallest first. Measure uses the first column holding at least
        /// three vertices, and the last radius is the outer cutoff for counting a vertex at all.
        /// </summary>
        internal static readonly float[] Columns = { 0.05f, 0.08f, 0.11f };
        /// <summary>
        /// A vertex is ignored when its horizontal distance from the player's origin is less than
        /// the seat's distance minus this gap.
        /// </summary>
        internal static float NeckGap = 0.03f;
        internal static float Margin = 0.01f;
        /// <summary>
        /// Every returned lift is clamped between MinLift and MaxLift.
        /// </summary>
        internal static float MinLift = -0.2f;
        internal static float MaxLift = 0.08f;
        /// <summary>
        /// Vertical band around the seat: surfaces more than Below under it or Above over it are
        /// ignored by both the beam and the columns.
        /// </summary>
        internal static float Below = 0.25f;
        internal static float Above = 0.15f;

        // Замер тяжёлый, поэтому он кэшируется на игрока. Подпись одетых мешей
        // сверяется раз в 0.25 с у своего игрока и раз в 1.5 с у чужих; при
        // смене подписи оба ворона перемеряются.
        private sealed class Fit
        {
            /// <summary>
            /// Last worn-renderer signature; null forces the next check to see a change.
            /// </summary>
            public string Sig;
            /// <summary>
            /// Time.time at which the signature may be checked again.
            /// </summary>
            public float Next;
            /// <summary>
            /// Index 0 is used when munin is false and index 1 when it is true; both start dirty,
            /// so the first Lift call for each bird measures.
            /// </summary>
            public bool[] Dirty = { true, true };
            public float[] Lift = new float[2];
            public string[] How = { "", "" };
        }
        /// <summary>
        /// Keyed by Player; entries for destroyed players are removed only by Prune, once the map
        /// holds more than 40.
        /// </summary>
        private static readonly Dictionary<Player, Fit> Fits = new Dictionary<Player, Fit>();

        /// <summary>
        /// Reused target for BakeMesh, created lazily in Measure and hidden from the scene and
        /// saving.
        /// </summary>
        private static Mesh _baked;
        /// <summary>
        /// World-space vertex buffer, regrown to twice the needed size so most meshes fit without a
        /// new allocation.
        /// </summary>
        private static Vector3[] _world = new Vector3[0];
        private static readonly List<int> Tris = new List<int>();
        private static readonly List<Vector3> Verts = new List<Vector3>();

        // Запасная оценка по шмоту: нагрудник и плащ берутся из Humanoid напрямую.
        private static readonly FieldInfo ChestField = AccessTools.Field(typeof(Humanoid), "m_chestItem");
        /// <summary>
        /// Either field may be null if Humanoid lacks it; ByGear checks both before reading.
        /// </summary>
        private static readonly FieldInfo CapeField = AccessTools.Field(typeof(Humanoid), "m_shoulderItem");
        internal static float NakedLift = 0f;
        internal static float TunicLift = 0.015f;
        internal static float LightLift = 0.025f;
        internal static float HeavyLift = 0.04f;
        internal static float CapeLift = 0.01f;
        /// <summary>
        /// Chest armor below 8 counts as a tunic, below HeavyArmor as light, and at or above it as
        /// heavy.
        /// </summary>
        internal static float HeavyArmor = 20f;

        // Высота треугольника над точкой в плоскости XZ (барицентрические
        // координаты); false, если точка вне треугольника.
        private static bool UnderSeat(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out float y)
        {
            y = 0f;
            // d is twice the signed XZ area of the triangle; near zero the triangle is degenerate
            // or edge-on from above and has no single height. Example: a=(0,0,0), b=(1,0,0),
            // c=(0,0,1), p at x=z=0.25 gives d=1, u=0.5, v=0.25, t=0.25, so
            // y=0.5·a.y+0.25·b.y+0.25·c.y.
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(d) < 1e-10f) return false;
            float u = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.z - c.z)) / d;
            float v = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.z - c.z)) / d;
            float t = 1f - u - v;
            // Only negative weights reject, so points exactly on an edge or vertex count as
            // inside.
            if (u < 0f || v < 0f || t < 0f) return false;
            y = u * a.y + v * b.y + t * c.y;
            return true;
        }

        // Подъём ворона над точкой посадки для данного игрока.
        internal static float Lift(Player p, bool munin, Vector3 seat)
        {
            // With fitting off or no player, the bird sits exactly at the seat.
            if (!On || p == null) return 0f;
            Fit f;
            if (!Fits.TryGetValue(p, out f))
            {
                // The new player is added even after pruning, so the map can still exceed 40 if no
                // entry was destroyed.
                if (Fits.Count > 40) Prune();
                f = new Fit();
                Fits[p] = f;
            }
            if (Time.time >= f.Next)
            {
                // The local player's gear is rechecked every 0.25 s and other players' every 1.5
                // s.
                f.Next = Time.time + (ReferenceEquals(p, Player.m_localPlayer) ? 0.25f : 1.5f);
                string s = Signature(p);
                if (s != f.Sig)
                {
                    f.Sig = s;
                    // A changed signature invalidates both birds, even though only one is being
                    // queried.
                    f.Dirty[0] = f.Dirty[1] = true;
                }
            }
            int i = munin ? 1 : 0;
            if (f.Dirty[i])
            {
                // The seat given on the measuring call is the one used; later seat changes don't
                // remeasure until the signature changes or Again or Remeasure is called.
                f.Dirty[i] = false;
                long t = Slow.Start();
                f.Lift[i] = Measure(p, seat, out string how);
                Slow.End(t, "shoulder fit (armour measured)");
                f.How[i] = how;
                if (Plugin.Instance != null) Plugin.Instance.Log($"Shoulder fit: {(munin ? "Munin" : "Hugin")} on {p.GetPlayerName()} " +
                    $"{(f.Lift[i] >= 0 ? "+" : "")}{Mathf.RoundToInt(f.Lift[i] * 100)} cm ({how})");
            }
            return f.Lift[i];
        }

        // Для окна состояния: читает кэш без замера.
        internal static string Info(Player p)
        {
            Fit f;
            // Reads only cached values; before a bird's first measurement its slot shows 0 with an
            // empty description.
            return p != null && Fits.TryGetValue(p, out f)
                ? $"Хугін {Cm(f.Lift[0])} ({f.How[0]}), Мунін {Cm(f.Lift[1])} ({f.How[1]})"
                : "ще не міряно";
        }

        /// <summary>
        /// Marks both birds dirty so the next Lift measures regardless of the signature; players
        /// without a cache entry are left alone.
        /// </summary>
        internal static void Again(Player p)
        {
            Fit f;
            if (p != null && Fits.TryGetValue(p, out f)) f.Dirty[0] = f.Dirty[1] = true;
        }

        // После смены параметров: подписи сбрасываются, перемер идёт лениво
        // при следующем обращении.
        internal static void Remeasure()
        {
            // Signature never returns null, so with Sig cleared and Next at zero the next Lift
            // sees a change and marks both birds dirty.
            foreach (Fit f in Fits.Values) { f.Sig = null; f.Next = 0f; }
        }

        private static string Cm(float v)
        {
            // Example: 0.034 becomes "+3 см" and -0.2 becomes "-20 см".
            return (v >= 0f ? "+" : "") + Mathf.RoundToInt(v * 100) + " см";
        }

        private static void Prune()
        {
            List<Player> gone = new List<Player>();
            // Unity's overloaded == treats destroyed players as null while they remain keys; they
            // are collected first because the dictionary can't be modified while it is enumerated.
            foreach (Player p in Fits.Keys) if (p == null) gone.Add(p);
            foreach (Player p in gone) Fits.Remove(p);
        }

        // Подпись комплекта: идентификаторы одетых рендереров.
        private static string Signature(Player p)
        {
            StringBuilder sb = new StringBuilder();
            // The signature changes only when the set or order of worn renderer objects changes,
            // not when a mesh inside one of them is swapped.
            foreach (Renderer r in Worn(p)) sb.Append(r.GetInstanceID()).Append(',');
            return sb.ToString();
        }

        // Одетые меши: без волос и бороды, без своих объектов и без всего,
        // что висит на точках крепления VisEquipment или на голове.
        private static List<Renderer> Worn(Player p)
        {
            List<Renderer> result = new List<Renderer>();
            HashSet<Transform> attach = new HashSet<Transform>();
            VisEquipment vis = p.GetComponent<VisEquipment>();
            if (vis != null)
                foreach (FieldInfo f in Attach())
                {
                    Transform t = f.GetValue(vis) as Transform;
                    if (t != null) attach.Add(t);
                }
            // Inactive children are excluded; disabled renderers are skipped just below.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                string name = r.name.ToLowerInvariant();
                if (name.Contains("hair") || name.Contains("beard")) continue;
                if (r.GetComponentInParent<ShoulderPin>() != null) continue;
                if (r.GetComponentInParent<WispLife>() != null) continue;
                bool mask = false;
                // Walks from the renderer up to, but not including, the player's root; any
                // ancestor that is an attach point or named "Head" masks the renderer.
                for (Transform t = r.transform; t != null && t != p.transform; t = t.parent)
                    if (attach.Contains(t) || t.name == "Head") { mask = true; break; }
                if (!mask)
                    result.Add(r);
            }
            return result;
        }

        // Поля точек крепления VisEquipment. Часть из них приватные, AccessTools
        // их берёт; отсутствующие пропускаются.
        private static List<FieldInfo> Attach()
        {
            // The field list is built once and reused on every later call.
            if (_attach != null) return _attach;
            _attach = new List<FieldInfo>();
            string[] names =
            {
                "m_leftHand", "m_rightHand", "m_helmet", "m_backShield", "m_backMelee",
                "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir"
            };
            foreach (string n in names)
            {
                FieldInfo f = AccessTools.Field(typeof(VisEquipment), n);
                if (f != null) _attach.Add(f);
            }
            return _attach;
        }

        private static List<FieldInfo> _attach;

        private static float Measure(Player p, Vector3 seat, out string how)
        {
            float best = float.MinValue;
            string beamWho = "";

            Vector3 at = p.transform.position;
            // Horizontal distance from the player's origin to the seat, used as the neck radius
            // for the inner exclusion.
            float neckR = new Vector2(seat.x - at.x, seat.z - at.z).magnitude;

            int[] n = new int[Columns.Length];
            float[] column = new float[Columns.Length];
            string[] who = new string[Columns.Length];
            // float.MinValue marks a column that has received no vertex yet.
            for (int k = 0; k < Columns.Length; k++) column[k] = float.MinValue;
            float outer = Columns[Columns.Length - 1];
            int pts = 0, unread = 0, read = 0;
            float closest = float.MaxValue, closestUp = 0f;
            string closestWho = "";
            StringBuilder info = new StringBuilder();
            if (_baked == null) { _baked = new Mesh(); _baked.hideFlags = HideFlags.HideAndDontSave; }

            foreach (Renderer r in Worn(p))
            {
                try
                {
                    SkinnedMeshRenderer s = r as SkinnedMeshRenderer;
                    MeshFilter f = s == null ? r.GetComponent<MeshFilter>() : null;
                    if (s != null ? s.sharedMesh == null : (f == null || f.sharedMesh == null)) continue;
                    // Static meshes need isReadable to expose vertices; skinned meshes are baked
                    // below, so their readability isn't checked.
                    if (s == null && !f.sharedMesh.isReadable) { unread++; continue; }
                    // Скиннированный меш пробуется в трёх вариантах запекания и
                    // матрицы, пока один из них не окажется у точки посадки.
                    for (int pose = 0; pose < (s != null ? 3 : 1); pose++)
                    {
                        Mesh src;
                        Matrix4x4 m2w;
                        if (s != null)
                        {
                            _baked.Clear();
                            s.BakeMesh(_baked, pose == 1);
                            // An empty bake counts as unreadable and abandons the renderer's
                            // remaining poses.
                            if (_baked.vertexCount == 0) { unread++; break; }
                            src = _baked;
                            m2w = pose < 2 ? Matrix4x4.TRS(s.transform.position, s.transform.rotation, Vector3.one)
                                : s.transform.localToWorldMatrix;
                        }
                        else
                        {
                            src = f.sharedMesh;
                            m2w = r.transform.localToWorldMatrix;
                        }

                        Verts.Clear();
                        src.GetVertices(Verts);
                        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                        for (int i = 0; i < Verts.Count; i++)
                        {
                            Vector3 v = m2w.MultiplyPoint3x4(Verts[i]);
                            min = Vector3.Min(min, v);
                            max = Vector3.Max(max, v);
                        }
                        float height = max.y - min.y;
                        // Accepts meshes 3 cm to 3 m tall whose bounds, widened by 0.5 m sideways
                        // and above and 0.3 m below, contain the seat.
                        bool nearSeat = height > 0.03f && height < 3f
                            && seat.y > min.y - 0.3f && seat.y < max.y + 0.5f
                            && seat.x > min.x - 0.5f && seat.x < max.x + 0.5f
                            && seat.z > min.z - 0.5f && seat.z < max.z + 0.5f;
                        info.Append(' ').Append(r.name).Append(pose == 1 ? "(2)" : pose == 2 ? "(3)" : "")
                            .Append(" [").Append((min - seat).ToString("F2")).Append("..").Append((max - seat).ToString("F2"))
                            .Append(" scale ").Append(r.transform.lossyScale.x.ToString("0.###")).Append(']');
                        // Only skinned poses 0 and 1 are skipped when far away; static meshes and
                        // pose 2 are read anyway.
                        if (!nearSeat && s != null && pose < 2) continue;
                        read++;

                        // Колонка вершин вокруг точки посадки.
                        int inColumn = 0;
                        for (int i = 0; i < Verts.Count; i++)
                        {
                            Vector3 v = m2w.MultiplyPoint3x4(Verts[i]);
                            float dy = v.y - seat.y;
                            if (dy < -Below || dy > Above) continue;
                            float dx = v.x - seat.x, dz = v.z - seat.z, d2 = dx * dx + dz * dz;
                            // Всё, что ближе к оси тела, чем шея, не считается.
                            if (new Vector2(v.x - at.x, v.z - at.z).sqrMagnitude
                                < (neckR - NeckGap) * (neckR - NeckGap)) continue;
                            // The closest vertex is tracked before the outer-radius cut and is
                            // used only for the log line.
                            if (d2 < closest) { closest = d2; closestUp = dy; closestWho = r.name; }
                            if (d2 > outer * outer) continue;
                            pts++;
                            inColumn++;
                            // The columns are nested, so a vertex within 0.05 m counts toward all
                            // three.
                            for (int k = 0; k < Columns.Length; k++)
                                if (d2 <= Columns[k] * Columns[k])
                                {
                                    n[k]++;
                                    if (v.y > column[k]) { column[k] = v.y; who[k] = r.name; }
                                }
                        }
                        info.Append('=').Append(inColumn).Append('/').Append(Verts.Count);

                        // Луч вертикально вниз: самая высокая грань над точкой
                        // посадки в пределах полосы.
                        if (_world.Length < Verts.Count) _world = new Vector3[Verts.Count * 2];
                        for (int i = 0; i < Verts.Count; i++) _world[i] = m2w.MultiplyPoint3x4(Verts[i]);
                        for (int sm = 0; sm < src.subMeshCount; sm++)
                        {
                            Tris.Clear();
                            src.GetTriangles(Tris, sm);
                            for (int t = 0; t + 2 < Tris.Count; t += 3)
                            {
                                int ia = Tris[t], ib = Tris[t + 1], ic = Tris[t + 2];
                                if (ia >= Verts.Count || ib >= Verts.Count || ic >= Verts.Count) continue;
                                if (!UnderSeat(seat, _world[ia], _world[ib], _world[ic], out float sy)) continue;
                                float dy = sy - seat.y;
                                if (dy < -Below || dy > Above) continue;
                                // Keeps the highest hit across all meshes and poses read.
                                if (sy <= best) continue;
                                best = sy;
                                beamWho = r.name;
                            }
                        }
                        break;
                    }
                }
                catch
                {
                    unread++; // меш не прочитался
                }
            }
            Verts.Clear();
            if (Plugin.Instance != null) Plugin.Instance.Log($"Shoulder fit detail: read {read}, unreadable {unread}; points near the seat:{info}" +
                (closest < float.MaxValue ? $"; closest surface {Mathf.RoundToInt(Mathf.Sqrt(closest) * 100)} cm aside, {Mathf.RoundToInt(closestUp * 100)} cm up/down, on {closestWho}" : "; no surface in the band"));

            // Priority is the beam hit, then the smallest column with at least three vertices,
            // then the gear estimate.
            if (best > float.MinValue)
            {
                how = $"поверхня під вороном: {beamWho} {Mathf.RoundToInt((best - seat.y) * 100)} см (промінь)";
                // Example: a surface 6 cm above the seat plus the 1 cm margin gives +0.07; a
                // surface 10 cm above would give 0.11 and be clamped to MaxLift 0.08.
                return Mathf.Clamp(best + Margin - seat.y, MinLift, MaxLift);
            }
            for (int k = 0; k < Columns.Length; k++)
                if (n[k] >= 3)
                {
                    float rim = column[k];
                    // Columns[k]·200 reports the column's diameter in centimetres.
                    how = $"поверхня під вороном: {who[k]} {Mathf.RoundToInt((rim - seat.y) * 100)} см, стовпчик {Mathf.RoundToInt(Columns[k] * 200)} см, {n[k]} точок";
                    return Mathf.Clamp(rim + Margin - seat.y, MinLift, MaxLift);
                }
            how = "за типом одягу" + (unread > 0 ? $", моделі закриті: {unread}" : "");
            return ByGear(p);
        }

        private static float ByGear(Player p)
        {
            ItemDrop.ItemData chest = null, cape = null;
            try
            {
                if (ChestField != null) chest = ChestField.GetValue(p) as ItemDrop.ItemData;
                if (CapeField != null) cape = CapeField.GetValue(p) as ItemDrop.ItemData;
            }
            catch
            {
                // поле не читается — считаем без него
            }
            // Example: chest armor 12 with a cape gives LightLift 0.025 plus CapeLift 0.01, so
            // 0.035.
            float lift = chest == null ? NakedLift
                : chest.m_shared.m_armor < 8f ? TunicLift
                : chest.m_shared.m_armor < HeavyArmor ? LightLift
                : HeavyLift;
            if (cape != null) lift += CapeLift;
            return Mathf.Clamp(lift, MinLift, MaxLift);
        }
    }
}
