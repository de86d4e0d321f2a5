/*
 * Produces a transparent sprite of a raven model. It stages a copy of the model high above the
 * origin on an unused layer and frames it with its own camera and two directional lights. It then
 * renders the copy twice, once against black and once against white. Render runs the whole
 * sequence, and its finally block restores the global fog and ambient settings and releases the
 * temporary texture on every exit path. Shot captures each render, the two captures are combined
 * per pixel into coverage and colour, then Fit crops to the opaque area and Scale averages it
 * down. On failure Render returns null, and Why holds the reason.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
/// <summary>
/// Renders the raven model into an icon: a clean copy of the model far above
/// the world, without the shoulder pin, a camera aimed at its bounds and its
/// own lights.
/// </summary>
internal static class IconRender
{
    /// <summary>
    /// Outcome of the last Render call, either a failure reason or "ok" with the opaque pixel
    /// count. It is overwritten on every call.
    /// </summary>
    internal static string Why = "";
    /// <summary>
    /// Side of the square capture; the arrays from Shot are Size*Size, row-major, and Fit and Scale
    /// index them that way.
    /// </summary>
    private const int Size = 256;
    /// <summary>
    /// Side of the final sprite texture; Scale returns Out*Out pixels.
    /// </summary>
    private const int Out = 128;

    /// <summary>Picture of the raven model without the background.</summary>
    internal static Sprite Render(bool munin)
    {
        Raven template = Shoulder.Template(munin);
        // The m_isMunin comparison rejects a template that belongs to the other raven.
        if (template == null || template.m_visual == null || template.m_isMunin != munin)
        {
            Why = "the raven model is not loaded yet";
            return null;
        }

        // The camera and both lights use the culling mask 1 << layer, so only objects on this
        // layer are drawn and lit. A negative result means no layer is available.
        int layer = RavenFx.FreeLayer();
        if (layer < 0)
        {
            Why = "no free layer";
            return null;
        }

        GameObject stage = new GameObject("RavenWatch_IconStage");
        RenderTexture rt = null;
        // Global settings are saved here because they are overridden for the shot and restored in
        // finally.
        bool savedFog = RenderSettings.fog;
        AmbientMode savedMode = RenderSettings.ambientMode;
        Color savedAmbient = RenderSettings.ambientLight;

        try
        {
            stage.transform.position = new Vector3(0f, 9000f, 0f);

            // The model currently shown on the shoulder is preferred, with the template visual as
            // the fallback. Which one was used also decides the zero-scale reset below and the
            // wording of Why.
            GameObject onShoulder = Shoulder.LocalModel(munin);
            GameObject copy = UnityEngine.Object.Instantiate(
                onShoulder != null ? onShoulder : template.m_visual,
                stage.transform, false);

            // DestroyImmediate removes the pins at once rather than at the end of the frame, so
            // they are gone before the copy is measured and rendered.
            foreach (ShoulderPin pin in copy.GetComponentsInChildren<ShoulderPin>(true))
            {
                UnityEngine.Object.DestroyImmediate(pin);
            }

            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // The scale is taken from the template visual even when the shoulder model was copied.
            copy.transform.localScale = template.m_visual.transform.localScale;
            copy.SetActive(true);
            Shared.RemoveExclamation(template, copy);

            foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
            }

            if (onShoulder == null)
            {
                // Parts of the template with a zero scale are reset to one.
                foreach (Transform p in copy.GetComponentsInChildren<Transform>(true))
                {
                    // A squared length below 0.000001 means a scale vector shorter than 0.001. The
                    // root is skipped because its scale was set just above.
                    if (p != copy.transform && p.localScale.sqrMagnitude < 0.000001f)
                    {
                        p.localScale = Vector3.one;
                    }
                }
            }

            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.Destroy(c);
            }

            // Bounds of the visible renderers of the copy; particles are switched off.
            Bounds bounds = new Bounds(copy.transform.position, Vector3.zero);
            // The first renderer replaces the zero-size starting bounds outright, so the copy's
            // origin does not stretch the box.
            bool any = false;
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    r.enabled = false;
                    continue;
                }

                // Renderers are enabled even if they were off in the source. Skinned meshes get
                // updateWhenOffscreen so their bounds follow the current pose.
                r.enabled = true;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    skinned.updateWhenOffscreen = true;
                }

                if (any)
                {
                    bounds.Encapsulate(r.bounds);
                }
                else
                {
                    bounds = r.bounds;
                    any = true;
                }
            }

            if (!any)
            {
                Why = "the model has no visible parts";
                return null;
            }

            // A diagonal under 0.05 or over 10 units is not trusted. It is replaced by a 0.6-unit
            // cube centred 0.3 above the copy's origin.
            if (bounds.size.magnitude < 0.05f || bounds.size.magnitude > 10f)
            {
                bounds = new Bounds(copy.transform.position + Vector3.up * 0.3f, Vector3.one * 0.6f);
            }

            // Only objects that exist under the stage now get the layer. The camera and lights are
            // created afterwards and select the layer through their masks.
            foreach (Transform t in stage.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }

            // --- Camera --------------------------------------------------------
            // From behind the model, turned a little to the side and slightly raised.
            Vector3 back = -copy.transform.forward;
            // The back vector is turned -35 degrees about world up and raised by 0.25, then
            // normalized. The camera is placed along this direction from the bounds centre.
            Vector3 dir = (Quaternion.AngleAxis(-35f, Vector3.up) * back
                + Vector3.up * 0.25f).normalized;

            Camera cam = new GameObject("Cam").AddComponent<Camera>();
            cam.transform.SetParent(stage.transform, false);
            // The camera stays disabled, so it draws only on the explicit Render calls in Shot.
            cam.enabled = false;
            cam.cullingMask = 1 << layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.fieldOfView = 25f;
            cam.renderingPath = RenderingPath.Forward;
            cam.allowHDR = false;
            cam.allowMSAA = false;

            float sphere = Mathf.Max(0.05f, bounds.extents.magnitude);
            // The distance fits the bounding sphere inside the field of view, with a 2% margin.
            // Example: sphere 0.5 gives sin(12.5°)≈0.2164, 0.5/0.2164≈2.31, and ×1.02≈2.36. Near
            // is then max(0.01, 2.36-1.0)=1.36 and far is 3.36, a full radius beyond the sphere on
            // each side.
            float dist = sphere / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
            cam.nearClipPlane = Mathf.Max(0.01f, dist - sphere * 2f);
            cam.farClipPlane = dist + sphere * 2f;

            cam.transform.position = bounds.center + dir * dist;
            cam.transform.LookAt(bounds.center);

            // --- Light ----------------------------------------------------------
            Light key = new GameObject("Key").AddComponent<Light>();
            key.transform.SetParent(stage.transform, false);
            key.type = LightType.Directional;
            key.intensity = 1.2f;
            key.color = new Color(1f, 0.96f, 0.9f);
            key.cullingMask = 1 << layer;
            // The key light shines from the camera's side, raised and offset toward the camera's
            // right.
            key.transform.rotation = Quaternion.LookRotation(
                -(dir + Vector3.up * 0.6f + cam.transform.right * 0.5f).normalized);

            Light fill = new GameObject("Fill").AddComponent<Light>();
            fill.transform.SetParent(stage.transform, false);
            fill.type = LightType.Directional;
            fill.intensity = 0.5f;
            fill.color = new Color(0.8f, 0.85f, 1f);
            fill.cullingMask = 1 << layer;
            // The weaker, bluish fill comes from the camera's side, offset toward its left, to
            // soften the key light's shadows.
            fill.transform.rotation = Quaternion.LookRotation(
                -(dir - cam.transform.right * 0.8f).normalized);

            // Fog is off and ambient light is flat and grey only for the shot; finally restores
            // the saved values.
            RenderSettings.fog = false;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.45f, 0.45f, 0.48f);

            // A picture on a black background and on a white one - the difference gives the true
            // transparency instead of a guess by brightness (dark parts were cut off).
            rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            // Both shots go into the same rt, so each one is read back before the next render
            // overwrites it.
            Color32[] black = Shot(cam, rt, Color.black);
            Color32[] white = Shot(cam, rt, Color.white);
            cam.targetTexture = null;

            Color32[] px = new Color32[black.Length];
            int opaque = 0;
            for (int i = 0; i < px.Length; i++)
            {
                // Coverage is 1 minus the white-black difference summed over three channels and
                // divided by 765 (3×255). A fully covered pixel matches in both shots, giving
                // coverage 1. Background is 0 against 255, giving coverage 0. Example: black r=60
                // and white r=188 in each channel give a difference of 384 and coverage ≈0.498.
                float cov = 1f - (white[i].r - black[i].r
                    + white[i].g - black[i].g
                    + white[i].b - black[i].b) / 765f;
                cov = Mathf.Clamp01(cov);
                // Pixels below 1% coverage become fully transparent and are not counted as opaque.
                if (cov < 0.01f)
                {
                    px[i] = new Color32(0, 0, 0, 0);
                    continue;
                }

                opaque++;
                // The black shot holds colour × coverage, so dividing by coverage recovers the
                // plain colour. In the example above, 60/0.498≈120.
                px[i] = new Color32(
                    (byte)Mathf.Min(255f, black[i].r / cov),
                    (byte)Mathf.Min(255f, black[i].g / cov),
                    (byte)Mathf.Min(255f, black[i].b / cov),
                    (byte)(cov * 255f));
            }

            // Size*Size/400 is 65536/400 = 163 in integer division, about 0.25% of the capture.
            if (opaque < Size * Size / 400)
            {
                Why = "the picture came out empty (" + opaque + " pixels, model from "
                    + (onShoulder != null ? "the shoulder" : "the template") + ")";
                return null;
            }

            px = Fit(px);
            Texture2D tex = new Texture2D(Out, Out, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(px);
            tex.Apply();

            // Pivot at the centre, 100 pixels per unit.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, Out, Out), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = munin ? "RavenWatch_MuninModelIcon" : "RavenWatch_HuginModelIcon";
            Why = "ok (" + opaque + " pixels, model from "
                + (onShoulder != null ? "the shoulder" : "the template") + ")";
            return sprite;
        }
        catch (Exception exc)
        {
            Why = "error: " + exc.Message;
            return null;
        }
        finally
        {
            // This block runs on success, on each early null return and after an exception.
            // Destroy is deferred, and it takes the copy, camera and lights along with the stage.
            RenderSettings.fog = savedFog;
            RenderSettings.ambientMode = savedMode;
            RenderSettings.ambientLight = savedAmbient;
            if (rt != null)
            {
                RenderTexture.ReleaseTemporary(rt);
            }

            UnityEngine.Object.Destroy(stage);
        }
    }

    /// <summary>
    /// Finds the box of pixels with alpha above 8 and widens its longer side by 8% into a centred
    /// square. Example: x 50..149 and y 80..139 give side 108 and centre (100, 110), so the crop
    /// starts at (46, 56).
    /// </summary>
    private static Color32[] Fit(Color32[] px)
    {
        int minX = Size, minY = Size, maxX = -1, maxY = -1;
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                if (px[y * Size + x].a > 8)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }

        if (maxX < 0)
        {
            // With no pixel above the threshold, the whole capture is scaled.
            return Scale(px, 0, 0, Size);
        }

        float side = Mathf.Max(maxX - minX + 1, maxY - minY + 1) * 1.08f;
        float cx = (minX + maxX + 1) * 0.5f;
        float cy = (minY + maxY + 1) * 0.5f;
        return Scale(px, cx - side * 0.5f, cy - side * 0.5f, side);
    }

    /// <summary>
    /// Downscaling with subpixel averaging instead of picking the centre of each
    /// source pixel, so thin parts don't vanish.
    /// </summary>
    private static Color32[] Scale(Color32[] px, float x0, float y0, float side)
    {
        Color32[] result = new Color32[Out * Out];
        // k is the number of source pixels per output pixel. n samples per axis is ceil(k) clamped
        // to 1..4; for side 256, k=2 gives 2×2 samples at offsets 0.25 and 0.75.
        float k = side / Out;
        int n = Mathf.Clamp(Mathf.CeilToInt(k), 1, 4);
        for (int y = 0; y < Out; y++)
        {
            for (int x = 0; x < Out; x++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                int total = 0;
                for (int j = 0; j < n; j++)
                {
                    for (int i = 0; i < n; i++)
                    {
                        int sx = Mathf.FloorToInt(x0 + (x + (i + 0.5f) / n) * k);
                        int sy = Mathf.FloorToInt(y0 + (y + (j + 0.5f) / n) * k);
                        // Samples outside the capture still count in total but add nothing, so
                        // output pixels near the crop edge fade toward transparency.
                        total++;
                        if (sx < 0 || sy < 0 || sx >= Size || sy >= Size)
                        {
                            continue;
                        }

                        Color32 p = px[sy * Size + sx];
                        // Colour is averaged with alpha weights, so transparent samples do not
                        // darken it. Alpha is the mean weight over all samples.
                        float w = p.a / 255f;
                        r += p.r * w;
                        g += p.g * w;
                        b += p.b * w;
                        a += w;
                    }
                }

                if (a <= 0f)
                {
                    result[y * Out + x] = new Color32(0, 0, 0, 0);
                    continue;
                }

                result[y * Out + x] = new Color32(
                    (byte)Mathf.Min(255f, r / a),
                    (byte)Mathf.Min(255f, g / a),
                    (byte)Mathf.Min(255f, b / a),
                    (byte)Mathf.Min(255f, a / total * 255f));
            }
        }

        return result;
    }

    /// <summary>
    /// Expects cam.targetTexture to already be rt. The active render texture is swapped only for
    /// the read-back and then restored, and the scratch Texture2D is destroyed after its pixels are
    /// copied.
    /// </summary>
    private static Color32[] Shot(Camera cam, RenderTexture rt, Color background)
    {
        cam.backgroundColor = background;
        cam.Render();
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D snap = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        snap.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
        snap.Apply();
        RenderTexture.active = previous;
        Color32[] result = snap.GetPixels32();
        UnityEngine.Object.Destroy(snap);
        return result;
    }
}
}
