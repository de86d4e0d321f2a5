/*
 * Resolves ability icons by id into sprites and caches every result per id, including failures.
 * Get reads a PNG from RavenItem.IconDir if one exists, otherwise an embedded resource, and
 * decodes it through ImageConversion.LoadImage, which is found by reflection. The For overloads
 * fall back to the raven item's icon when Get yields nothing. Reload destroys the cached sprites
 * and their textures and empties the cache, so the next Get reads the images again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Іконки за id: icons/<id>.png з теки іконок, інакше — вбудований ресурс;
    // без малюнка — іконка ворона.
    internal static class AbilityIcons
    {
        internal static Sprite For(string id, bool munin)
        {
            Sprite s = Get(id);
            // A null sprite falls back to the raven icon of the requested side.
            return s != null ? s : RavenItem.Icon(munin);
        }

        /// <summary>
        /// An icon that belongs to no one side (the ravens' group, the book): its own picture,
        /// else Hugin's raven.
        /// </summary>
        internal static Sprite For(string id)
        {
            return For(id, false);
        }

        internal static Sprite ForEffect(string id, bool munin)
        {
            return For(id, munin);
        }

        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// If this lookup fails, every Get caches null and Decode returns false.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImage =
                AccessTools.Method(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });

        internal static Sprite Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            Sprite cached;
            // A cached null is returned too, so a failed id is not read again until Reload.
            if (Cache.TryGetValue(id, out cached)) return cached;

            Sprite s = null;
            try
            {
                byte[] bytes = null;

                // A file on disk takes precedence over the embedded resource of the same id.
                string onDisk = Path.Combine(RavenItem.IconDir, id + ".png");
                if (File.Exists(onDisk))
                    bytes = File.ReadAllBytes(onDisk);
                else
                {
                    using (Stream stream = typeof(AbilityIcons).Assembly.GetManifestResourceStream("RavenWatch.icons." + id + ".png"))
                    {
                        if (stream != null)
                        {
                            bytes = new byte[stream.Length];
                            int at = 0;
                            // Read may return fewer bytes than asked for, so it loops until the
                            // buffer is full; if the stream ends early the rest stays zero.
                            while (at < bytes.Length)
                            {
                                int read = stream.Read(bytes, at, bytes.Length - at);
                                if (read <= 0) break;
                                at += read;
                            }
                        }
                    }
                }

                if (bytes != null && LoadImage != null)
                {
                    // The 2x2 size is replaced by the image's own when LoadImage succeeds; mipmaps
                    // are enabled for trilinear filtering.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    t.hideFlags = HideFlags.HideAndDontSave;

                    if ((bool)LoadImage.Invoke(null, new object[] { t, bytes }))
                    {
                        t.filterMode = FilterMode.Trilinear;
                        // The whole texture is used, with a centred pivot and 100 pixels per unit.
                        s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                        s.name = "RavenWatch_" + id;
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Gift icon " + id + " failed: " + e.Message);
            }

            Cache[id] = s; // negative too, so a broken file isn't retried EVERY frame
            return s;
        }

        /// <summary>
        /// Fills the texture from image bytes (PNG or JPG) through the same LoadImage as the icons.
        /// False when LoadImage was not found or the bytes are no image.
        /// </summary>
        internal static bool Decode(Texture2D texture, byte[] bytes)
        {
            if (bytes == null || LoadImage == null) return false;
            return (bool)LoadImage.Invoke(null, new object[] { texture, bytes });
        }

        internal static void Reload()
        {
            // Collected in a set, so a texture shared by several sprites is destroyed only once.
            HashSet<Texture2D> ours = new HashSet<Texture2D>();
            foreach (Sprite s in Cache.Values)
            {
                if (s == null) continue;
                if (s.texture != null) ours.Add(s.texture);
                UnityEngine.Object.Destroy(s);
            }

            foreach (Texture2D t in ours) UnityEngine.Object.Destroy(t);

            Cache.Clear();
        }
    }
}
