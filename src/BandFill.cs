/*
 * A UI mesh effect that redraws text glyphs only inside a horizontal band and fades them out to
 * the right. ModifyMesh reads the six-vertex glyph quads, clips each one to the band and to the
 * region from the rect's left edge to left plus _fade, and cuts it into column slices of width
 * _fade/12. Alpha falls from full at the left edge to zero at the fade edge. Set stores the band
 * and fade and marks the mesh dirty only when a value really changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    // Обрізає гліфи до смуги між _top і _bottom (відступи від верху) і гасить
    // їх зліва направо на ширині _fade, по 12 колонок.
    [RequireComponent(typeof(Graphic))]
    internal sealed class BandFill : BaseMeshEffect
    {
        private const int Steps = 12;
        /// <summary>
        /// Shared scratch buffer reused on every rebuild; it is cleared before each use.
        /// </summary>
        private readonly static List<UIVertex> In = new List<UIVertex>();
        private float _top, _bottom, _fade = 200f;

        internal void Set(float top, float bottom, float fade)
        {
            // Values within 0.01 of the current ones are ignored, so calling Set every frame
            // doesn't rebuild the mesh each time.
            if (Mathf.Abs(top - _top) < 0.01f && Mathf.Abs(bottom - _bottom) < 0.01f && Mathf.Abs(fade - _fade) < 0.01f) return;
            _top = top; _bottom = bottom; _fade = fade;
            if (graphic != null) graphic.SetVerticesDirty();
        }
        private float Strength(float fromLeft)
        {
            float k = Mathf.Clamp01(fromLeft / Mathf.Max(1f, _fade));
            // Eases the fade with an exponent of 1.8. With _fade 200, 100 units in gives k 0.5 and
            // strength about 0.29; at 200 and beyond it is 0.
            return Mathf.Pow(1f - k, 1.8f);
        }
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return; // неактивний Graphic не рендериться
            In.Clear();
            vh.GetUIVertexStream(In);
            vh.Clear();
            Rect r = ((RectTransform)transform).rect;
            // _top and _bottom are measured down from the rect's top, so _top 10 and _bottom 40
            // keep y between yMax-40 and yMax-10.
            float top = r.yMax - _top, bottom = r.yMax - _bottom;
            float left = r.xMin, fade = r.xMin + Mathf.Max(1f, _fade);
            float dx = Mathf.Max(1f, _fade) / Steps;
            // Assumes the stream holds two triangles (six vertices) per glyph; leftover vertices
            // at the end are dropped.
            for (int i = 0; i + 5 < In.Count; i += 6)
            {
                UIVertex a = In[i], c = In[i];
                for (int j = 1; j < 6; j++) // нижній лівий і верхній правий кути квада
                {
                    var v = In[i + j];
                    if (v.position.x <= a.position.x && v.position.y <= a.position.y) a = v;
                    if (v.position.x >= c.position.x && v.position.y >= c.position.y) c = v;
                }
                float l = a.position.x, rgt = c.position.x, bot = a.position.y, t = c.position.y;
                if (rgt - l < 0.0001f || t - bot < 0.0001f) continue;
                // Anything right of left+_fade is cut off, so glyphs past the fade edge are never
                // drawn.
                float L = Mathf.Max(l, left), R = Mathf.Min(rgt, fade), B = Mathf.Max(bot, bottom), T = Mathf.Min(t, top);
                if (R <= L || T <= B) continue;
                // The UVs are interpolated linearly between the two corners, which assumes the
                // glyph's UV rect is not rotated.
                float vB = Mathf.Lerp(a.uv0.y, c.uv0.y, (B - bot) / (t - bot));
                float vT = Mathf.Lerp(a.uv0.y, c.uv0.y, (T - bot) / (t - bot));
                for (float x0 = L; x0 < R - 0.0001f; )
                {
                    // Snaps the slice end to the next column edge. With dx about 16.7 and x0 at
                    // left+20, the end is left+33.3, or R if that comes first.
                    float x1 = Mathf.Min(R, left + (Mathf.Floor((x0 - left) / dx + 0.0001f) + 1) * dx);
                    float u0 = Mathf.Lerp(a.uv0.x, c.uv0.x, (x0 - l) / (rgt - l));
                    float u1 = Mathf.Lerp(a.uv0.x, c.uv0.x, (x1 - l) / (rgt - l));
                    // Only the bottom-left corner's color is used, so any vertex gradient inside a
                    // glyph is replaced by the fade.
                    var c0 = Fade(a.color, Strength(x0 - left));
                    var c1 = Fade(a.color, Strength(x1 - left));
                    int q = vh.currentVertCount;
                    vh.AddVert(Vert(x0, B, u0, vB, c0));
                    vh.AddVert(Vert(x0, T, u0, vT, c0));
                    vh.AddVert(Vert(x1, T, u1, vT, c1));
                    vh.AddVert(Vert(x1, B, u1, vB, c1));
                    vh.AddTriangle(q, q + 1, q + 2);
                    vh.AddTriangle(q + 2, q + 3, q);
                    x0 = x1;
                }
            }
        }
        private static Color32 Fade(Color32 c, float k) { c.a = (byte)Mathf.RoundToInt(c.a * k); return c; }
        private static UIVertex Vert(float x, float y, float u, float v, Color32 c)
        { var r = UIVertex.simpleVert; r.position = new Vector3(x, y, 0); r.uv0 = new Vector2(u, v); r.color = c; return r; }
    }
}
