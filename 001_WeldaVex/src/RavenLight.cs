namespace WeldaVex;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The light effect: a wisp floats a couple of metres above the head with a torch's light that reaches wider than
/// an ordinary torch. The wisp is tinted at its chosen opacity, colliders and game logic come off the copies.
/// </summary>
internal static class RavenLight
{
  /// <summary>
  /// The name doubles as the status effect's name and as the key for the published flag and the
  /// shape's object name, so renaming it drops the flag other clients read.
  /// </summary>
  internal const string EffectName = "RavenWatch_Light";
  internal static readonly int Hash = EffectName.GetStableHashCode();
  private const string Key = EffectName;

  /// <summary>The wisp sitting on the head; without one in the game the light goes bare.</summary>
  private const string WispPrefab = "demister_ball";

  /// <summary>Seconds the light lasts, before the bond stretches it.</summary>
  internal static float Seconds = 300f;

  /// <summary>How much wider the light reaches, in times a torch's own.</summary>
  internal static float RangeMultiplier = 1.25f;

  /// <summary>Height above the character's feet, in metres; sits just above the head.</summary>
  internal static float Height = 2.4f;

  /// <summary>The wisp's colour and opacity.</summary>
  internal static Color WispColor = new(1f, 0.93f, 0.7f);
  internal static float WispOpacity = 0.7f;

  /// <summary>The opacity in effect while painting one effect.</summary>
  private static float _alpha = 1f;

  /// <summary>On whose head each shape currently floats.</summary>
  private static readonly Dictionary<Player, GameObject> Drawn = new();
  private static float _next;
  private static bool _missingLogged;
  private static SE_Stats? _template;

  /// <summary>Puts the effect on the character; the bond stretches how long it lasts.</summary>
  internal static void Start(Player p)
  {
    // The template is cached in _template, so every start edits and re-adds the same object; each
    // field below is set again each time so config changes take effect.
    var se = RavenFx.Template(ref _template, Key);
    se.m_name = "Світло Хугіна";
    // RangeMultiplier 1.25 shows as 25%; at 1 it reads 0%, below 1 the number goes negative.
    se.m_tooltip = $"Світляк над головою світить на {Mathf.RoundToInt(RangeMultiplier * 100f - 100f)}% ширше за смолоскип";
    se.m_icon = AbilityIcons.ForEffect("light", false);
    // The bond multiplies the base; the floor of one second keeps a zero or negative setting from
    // making an instant effect.
    se.m_ttl = Mathf.Max(1f, Seconds * Trust.Mul(false, 0.05f));
    p.GetSEMan().AddStatusEffect(se, true);
  }

  /// <summary>Whether the effect is on the character at hand.</summary>
  internal static bool On(Player p) => p != null && p.GetSEMan().HaveStatusEffect(Hash);

  /// <summary>Empties the drawn shapes before a new object rebuilds them.</summary>
  internal static void Reset()
  {
    // Destroyed objects compare equal to null in Unity, so entries whose shape was already torn
    // down are skipped.
    foreach (var v in Drawn.Values)
    {
      if (v != null)
        UnityEngine.Object.Destroy(v);
    }
    Drawn.Clear();
  }

  /// <summary>Publishes whether the effect is on the character at hand, for the shape and the peeks.</summary>
  internal static void Publish(Player p) => NetFlag.Set(p, Key, On(p));

  /// <summary>Gentle wobble for the shapes on screen, and any their character drops. Runs every frame.</summary>
  internal static void Tick()
  {
    // The wobble runs every frame on every drawn shape; the list rebuild below only every half
    // second.
    var t = Time.time;
    foreach (var kv in Drawn)
    {
      var d = kv.Value;
      if (d != null)
        d.transform.localPosition = new Vector3(Mathf.Sin(t * 0.7f) * 0.25f, Height + (Mathf.Sin(t * 1.9f) * 0.12f), Mathf.Cos(t * 0.6f) * 0.2f);
    }
    if (t < _next)
      return;
    _next = t + 0.5f;

    // Builds a shape for everyone on the published list, takes it off anyone on it no more.
    List<Player> gone = null;
    // Removals are collected first because the dictionary cannot change while it is enumerated.
    foreach (var kv in Drawn)
    {
      var pl = kv.Key;
      if (pl == null || !Wants(pl))
      {
        if (kv.Value != null)
          UnityEngine.Object.Destroy(kv.Value);
        (gone ??= []).Add(pl);
      }
    }
    if (gone != null)
    {
      foreach (var pl in gone)
        Drawn.Remove(pl);
    }
    foreach (var pl in Player.GetAllPlayers())
    {
      // A shape that was destroyed elsewhere leaves a null value, which is rebuilt here.
      if (pl != null && Wants(pl) && (!Drawn.TryGetValue(pl, out var d) || d == null))
        Drawn[pl] = Make(pl);
    }
  }

  /// <summary>Whether the character should have a shape: on the list, alive.</summary>
  private static bool Wants(Player pl) => !pl.IsDead() && NetFlag.Get(pl, Key);

  /// <summary>The shape itself.</summary>
  private static GameObject Make(Player pl)
  {
    var go = new GameObject(Key);
    // Kept inactive while the copies are built and stripped, so their scripts and colliders never
    // wake up under the player.
    go.SetActive(false);
    go.transform.SetParent(pl.transform, false);
    go.transform.localPosition = new Vector3(0f, Height, 0f);
    var burn = TorchLight();
    if (burn != null)
    {
      // A torch's own light, widened, paired with the wisp on the head.
      var slot = UnityEngine.Object.Instantiate(burn.gameObject, go.transform, false);
      slot.transform.localPosition = Vector3.zero;
      // Stripping runs before the range change so only lights and their flicker stay on the copy.
      Strip(slot);
      foreach (var l in slot.GetComponentsInChildren<Light>(true))
        l.range *= RangeMultiplier;
    }
    else
    {
      // Fallback when no torch is in the game: a warm point light of 10 m times the multiplier,
      // 12.5 m at the default.
      var l = new GameObject("light").AddComponent<Light>();
      l.transform.SetParent(go.transform, false);
      l.type = LightType.Point;
      l.color = new Color(1f, 0.7f, 0.4f);
      l.intensity = 1.4f;
      l.range = 10f * RangeMultiplier;
      l.shadows = LightShadows.Soft;
    }
    var wisp = Wisp();
    if (wisp != null)
    {
      var slot = UnityEngine.Object.Instantiate(wisp, go.transform, false);
      slot.transform.localPosition = Vector3.zero;
      slot.transform.localRotation = Quaternion.identity;
      Strip(slot);
      Tint(slot, WispColor, WispOpacity);
    }
    else if (!_missingLogged && Plugin.Instance != null)
    {
      // Logged once per session, since Make runs for every shape that gets built.
      _missingLogged = true;
      Plugin.Instance.Log("Hugin's light: no Wisplight ball (demister_ball), the light goes without a wisp.");
    }
    // Activated last, after everything that should not run has been removed.
    go.SetActive(true);
    return go;
  }

  /// <summary>Takes the logic off a prefab copy: scripts that move or do anything, then colliders and what floats things.</summary>
  private static void Strip(GameObject g)
  {
    // Several passes taking scripts off, while requires take scripts off too.
    for (var pass = 0; pass < 3; pass++)
    {
      // A script that another one requires cannot be destroyed before it, so a pass can leave some
      // behind; three passes clear chains up to that depth.
      foreach (var m in g.GetComponentsInChildren<MonoBehaviour>(true))
      {
        // The fire animation, and the light that scales itself by game settings.
        if (m == null || m is LightFlicker || m is LightLod)
          continue;
        // DestroyImmediate is needed because the object is activated in the same frame; a deferred
        // Destroy would let the scripts run once.
        UnityEngine.Object.DestroyImmediate(m);
      }
    }
    foreach (var c in g.GetComponentsInChildren<Component>(true))
    {
      if (c == null)
        continue;
      // Colliders, and the fields that push other things around.
      if (c is Collider || c.GetType().Name == "ParticleSystemForceField")
        UnityEngine.Object.DestroyImmediate(c);
    }
    foreach (var rb in g.GetComponentsInChildren<Rigidbody>(true))
      UnityEngine.Object.DestroyImmediate(rb);
  }

  /// <summary>Re-tints one visual: every colour it carries becomes the target's hue and saturation, at the opacity's alpha, keeping brightness and fades.</summary>
  internal static void Tint(GameObject g, Color to, float opacity)
  {
    Color.RGBToHSV(to, out var h, out var s, out _);
    // Recolor reads this shared field, so Tint is not reentrant and the last opacity stays set
    // after it returns.
    _alpha = Mathf.Clamp01(opacity);
    foreach (var l in g.GetComponentsInChildren<Light>(true))
      l.color = Recolor(l.color, h, s);
    foreach (var r in g.GetComponentsInChildren<Renderer>(true))
    {
      // The renderer's own material copies are edited, so the shared prefab materials keep their
      // colour.
      foreach (var m in RavenFx.OwnMaterials(r))
      {
        if (m == null)
          continue;
        // Properties vary by shader; only those the material has are touched.
        foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor", "_BaseColor" })
        {
          if (m.HasProperty(prop))
            m.SetColor(prop, Recolor(m.GetColor(prop), h, s));
        }
      }
    }
    foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
    {
      var main = ps.main;
      main.startColor = Recolor(main.startColor, h, s);
      var col = ps.colorOverLifetime;
      // Disabled modules are left alone so the copy behaves as the prefab did.
      if (col.enabled)
        col.color = Recolor(col.color, h, s);
      var cbs = ps.colorBySpeed;
      if (cbs.enabled)
        cbs.color = Recolor(cbs.color, h, s);
      var trails = ps.trails;
      if (trails.enabled)
        trails.colorOverLifetime = Recolor(trails.colorOverLifetime, h, s);
    }
  }

  /// <summary>Keeps the colour's brightness and fade, takes the tint's hue and saturation, sets the opacity's alpha.</summary>
  private static Color Recolor(Color c, float h, float s)
  {
    // Only brightness survives from the old colour; hue and saturation come from the tint.
    Color.RGBToHSV(c, out _, out _, out var v);
    var n = Color.HSVToRGB(h, s, v);
    // Opacity multiplies the existing alpha, so a fade already in a colour stays in proportion:
    // 0.5 alpha at 0.7 opacity gives 0.35.
    n.a = c.a * _alpha;
    return n;
  }

  /// <summary>The same, for a particle colour ramp: every key recoloured, the alphas set to the opacity.</summary>
  private static Gradient? Recolor(Gradient? g, float h, float s)
  {
    if (g == null)
      return null;
    var colors = g.colorKeys;
    for (var i = 0; i < colors.Length; i++)
      colors[i].color = Recolor(colors[i].color, h, s);
    // A fresh gradient is built because the key arrays are copies; editing them changes nothing
    // until SetKeys.
    var n = new Gradient { mode = g.mode };
    var alphas = g.alphaKeys;
    for (var i = 0; i < alphas.Length; i++)
      alphas[i].alpha *= _alpha;
    n.SetKeys(colors, alphas);
    return n;
  }

  /// <summary>The same, for a particle colour: constant, random between two, ramp of keys or of gradients, or random from a ramp.</summary>
  private static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient m, float h, float s)
  {
    switch (m.mode)
    {
      case ParticleSystemGradientMode.Color:
        return new ParticleSystem.MinMaxGradient(Recolor(m.color, h, s));
      case ParticleSystemGradientMode.TwoColors:
        return new ParticleSystem.MinMaxGradient(Recolor(m.colorMin, h, s), Recolor(m.colorMax, h, s));
      case ParticleSystemGradientMode.Gradient:
        return new ParticleSystem.MinMaxGradient(Recolor(m.gradient, h, s));
      case ParticleSystemGradientMode.TwoGradients:
        return new ParticleSystem.MinMaxGradient(Recolor(m.gradientMin, h, s), Recolor(m.gradientMax, h, s));
      default:
        // Random-from-ramp shares the gradient field; the mode is set again since the gradient
        // constructor sets Gradient mode.
        return new ParticleSystem.MinMaxGradient(Recolor(m.gradient, h, s)) { mode = ParticleSystemGradientMode.RandomColor };
    }
  }

  /// <summary>The wisp: the ball of the game's own wisp effect, else the prefab by name.</summary>
  internal static GameObject? Wisp()
  {
    if (ObjectDB.instance != null)
    {
      // The ball from the game's own wisp effect comes first; the named prefab is only the
      // fallback.
      foreach (var se in ObjectDB.instance.m_StatusEffects)
      {
        var demister = se as SE_Demister;
        if (demister != null && demister.m_ballPrefab != null)
          return demister.m_ballPrefab;
      }
    }
    if (ZNetScene.instance == null)
      return null;
    return ZNetScene.instance.GetPrefab(WispPrefab);
  }

  /// <summary>The torch's widest point light, none without a torch in the game.</summary>
  private static Light? TorchLight()
  {
    var torch = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Torch") : null;
    if (torch == null)
      return null;
    Light? best = null;
    foreach (var l in torch.GetComponentsInChildren<Light>(true))
    {
      // Only point lights count; the one reaching furthest wins.
      if (l.type == LightType.Point && (best == null || l.range > best.range))
        best = l;
    }
    return best;
  }
}
