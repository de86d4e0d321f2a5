using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
// Hugin's light (spell "light"). Two parts, hung on one object above the player:
// 1. A copy of the torch's brightest point light, range times `RangeMultiplier` (default 1.25).
//    Without a torch prefab a plain warm point light stands in.
// 2. The wisp ball of an `SE_Demister`, stripped of its behaviours and colliders, without sparks,
//    tinted with `WispColor`, plus a few runes drifting off it.
// The effect is a status effect on the caster; others see it through `NetFlag`, and `Tick` makes or
// lets go the light for every player. `WispLife` grows the light in, follows the player and fades it out.
internal static class RavenLight
{
    internal static readonly int Hash = "RavenWatch_Light".GetStableHashCode();
    internal const string EffectName = "RavenWatch_Light";
    private static readonly Dictionary<Player, WispLife> Drawn = new Dictionary<Player, WispLife>();
    private static readonly List<Player> Gone = new List<Player>();
    private const string Key = "RavenWatch_Light";
    private const string WispPrefab = "demister_ball";

    private static float _next;
    private static bool _missingLogged;
    private static SE_Stats _template;

    private static bool _soundsLogged;
    private static bool _sparksLogged;
    // How long the light lasts; `Trust` scales it.
    internal static float Duration() { return Mathf.Max(1f, Seconds * Trust.Mul(false, 0.05f)); }

    internal static void Start(Player p)
    {
        SE_Stats eff = RavenFx.Template(ref _template, EffectName);
        eff.m_name       = "Світло Хугіна"; // Hugin's light
        eff.m_tooltip    = "Світляк над головою світить на " + Mathf.RoundToInt(RangeMultiplier * 100f - 100f) + "% ширше за смолоскип"; // +25% bigger than a torch's
        eff.m_icon       = AbilityIcons.ForEffect("light", false);
        eff.m_ttl        = Duration();
        p.GetSEMan().AddStatusEffect(eff, true, 0, 0f, 0);
    }

    internal static bool On(Player p)
    {
        return p != null && p.GetSEMan().HaveStatusEffect(Hash);
    }

    internal static void Stop(Player p)
    {
        if (p == null)
            return;
        p.GetSEMan().RemoveStatusEffect(Hash, true);
        Publish(p);
        p.Message(MessageHud.MessageType.TopLeft, "Світляк Хугіна згас", 0, null); // Hugin's light faded
    }

    internal static void Reset()
    {
        foreach (var v in Drawn.Values)
            if (v != null)
                UnityEngine.Object.Destroy(v.gameObject);
        Drawn.Clear();
    }

    internal static void Publish(Player p)
    {
        NetFlag.Set(p, Key, On(p));
    }

    internal static void Tick()
    {
        Player me = Player.m_localPlayer;
        if (me != null)
            Check(me, !me.IsDead() && On(me));

        if (Time.time < _next)
            return;
        _next = Time.time + 0.5f;

        // Players or lights that are gone — clear the dictionary, or it will grow.
        Gone.Clear();
        // Keys go into `Gone` first because removing from `Drawn` while enumerating it would
        // throw; a destroyed Player or light compares equal to null through Unity's null check, so
        // both kinds of stale entry are caught.
        foreach (var kv in Drawn)
            if (kv.Key == null || kv.Value == null)
                Gone.Add(kv.Key);
        foreach (var pl in Gone)
        {
            WispLife dead;
            if (Drawn.TryGetValue(pl, out dead) && dead != null)
                UnityEngine.Object.Destroy(dead.gameObject);
            Drawn.Remove(pl);
        }

        // Hers is the `me` block above, every frame.
        foreach (var pl in Player.GetAllPlayers())
        {
            if (pl == null || pl == me)
                continue;
            Check(pl, Wants(pl));
        }
    }

    private static void Check(Player pl, bool wants)
    {
        WispLife life;
        Drawn.TryGetValue(pl, out life);
        // A light that is still leaving counts as absent: if the effect comes back during the
        // fade, a new light is made and replaces it in `Drawn`, and the old one keeps fading and
        // destroys itself.
        if (life != null && !life.Leaving)
        {
            if (!wants)
                life.Leave(); // the effect is gone — it disappears gradually
            return;
        }
        if (!wants)
            return;
        // Only made on the change from no light to wanting one, so a player holds at most one live
        // light at a time.
        Drawn[pl] = Make(pl);
    }

    // A dead one's light goes out. The local player's own is checked in `Tick`.
    private static bool Wants(Player pl)
    {
        return !pl.IsDead() && NetFlag.Get(pl, Key);
    }

    private static WispLife Make(Player pl)
    {
        GameObject root = new GameObject("RavenWatch_Light");
        // While the root is inactive, Awake, OnEnable and play-on-awake of the copied parts are
        // held back until stripping, tinting, silencing and `WispLife.Init` have run; `Init` also
        // shrinks it to 0.03 first, so it never shows at full size.
        root.SetActive(false); // the parts are set up before any of them starts
        root.transform.SetParent(pl.transform, false);
        root.transform.localPosition = new Vector3(0f, Height, 0f);

        Light lt = TorchLight();
        if (lt != null)
        {
            GameObject copy = UnityEngine.Object.Instantiate(lt.gameObject, root.transform, false);
            copy.transform.localPosition = Vector3.zero;
            // The torch copy is stripped like the wisp, so none of the torch's own behaviours or
            // colliders come with it.
            Strip(copy);
            foreach (Light l in copy.GetComponentsInChildren<Light>(true))
                l.range *= RangeMultiplier;
        }
        else
        {
            Light l = new GameObject("light").AddComponent<Light>();
            l.transform.SetParent(root.transform, false);
            l.type = LightType.Point;
            l.color = new Color(1f, 0.7f, 0.4f);
            l.intensity = 1.4f;
            // With the default multiplier this gives a range of 12.5.
            l.range = 10f * RangeMultiplier;
            l.shadows = LightShadows.Soft;
        }

        GameObject demister = Wisp();
        GameObject wisp;
        if (demister != null)
        {
            wisp = UnityEngine.Object.Instantiate(demister, root.transform, false);
            wisp.transform.localPosition = Vector3.zero;
            wisp.transform.localRotation = Quaternion.identity;
            Strip(wisp);
            NoSparks(wisp);
            Tint(wisp, WispColor, WispOpacity);
        }
        else if (!_missingLogged && Plugin.Instance != null)
        {
            _missingLogged = true;
            Plugin.Instance.Log("Hugin's light: no Wisplight ball (" + WispPrefab + "), the light goes without a wisp.");
        }

        // Sounds run after `Tint` and before `WispLife.Init`, because `Init` only keeps enabled
        // sources; when `GameSounds` is off they are disabled here, so `Init` skips them.
        Sounds(root);
        Runes(root.transform);

        // The particles scale with the hierarchy, so they grow and shrink with the globe.
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        WispLife life = root.AddComponent<WispLife>();
        life.Init(pl);
        root.SetActive(true);
        return life;
    }

    // Logs the wisp's sounds once; with `GameSounds` off they are silenced.
    private static void Sounds(GameObject root)
    {
        AudioSource[] src = root.GetComponentsInChildren<AudioSource>(true);
        if (!_soundsLogged && Plugin.Instance != null)
        {
            _soundsLogged = true;
            var log = new System.Text.StringBuilder("Hugin's light, sounds in the wisp: " + src.Length);
            foreach (AudioSource s in src)
            {
                string path = s.gameObject.name;
                for (Transform t = s.transform.parent; t != null && t != root.transform; t = t.parent)
                    path = t.name + "/" + path;
                log.Append("\n  ").Append(path).Append(" clip ").Append(s.clip != null ? s.clip.name : "-")
                   .Append(" loop ").Append(s.loop).Append(" playOnAwake ").Append(s.playOnAwake)
                   .Append(" volume ").Append(s.volume.ToString("0.##")).Append(GameSounds ? " -> kept" : " -> off");
            }
            Plugin.Instance.Log(log.ToString());
        }
        if (GameSounds)
            return;
        foreach (AudioSource s in src)
        {
            s.playOnAwake = false;
            s.Stop();
            s.enabled = false;
        }
    }

    // Particle systems that fly off (named spark, moving, or pulled by gravity) are switched off:
    // the wisp should glow, not throw sparks. The list is logged once.
    private static void NoSparks(GameObject w)
    {
        System.Text.StringBuilder log = _sparksLogged ? null
            : new System.Text.StringBuilder("Hugin's light, the wisp's particles:");
        foreach (ParticleSystem ps in w.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            // Checking both `constantMax` and `constant` catches both a constant and a
            // two-constant start speed; curve modes are judged only by these two fields.
            float speed = Mathf.Max(Mathf.Abs(main.startSpeed.constantMax), Mathf.Abs(main.startSpeed.constant));
            float gravity = Mathf.Max(Mathf.Abs(main.gravityModifier.constantMax), Mathf.Abs(main.gravityModifier.constant));
            string low = ps.gameObject.name.ToLowerInvariant();
            // Thresholds: any start speed above 0.05 or gravity above 0.001 counts as flying off,
            // so only particles that stay in place are kept.
            bool spark = low.Contains("spark") || low.Contains("sparc") || speed > 0.05f || gravity > 0.001f;
            if (log != null)
                log.Append("\n  ").Append(ps.gameObject.name)
                   .Append(" speed ").Append(speed.ToString("0.##")).Append(" gravity ").Append(gravity.ToString("0.###"))
                   .Append(" max ").Append(main.maxParticles).Append(spark ? " -> off" : " -> kept");
            if (!spark)
                continue;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var em = ps.emission;
            em.enabled = false;
            var r = ps.GetComponent<Renderer>();
            if (r != null)
                r.enabled = false;
        }
        // The flag is set only once the log is written, so if `Plugin.Instance` is missing the
        // list is built again for the next light.
        if (log != null && Plugin.Instance != null)
        {
            _sparksLogged = true;
            Plugin.Instance.Log(log.ToString());
        }
    }

    // A few runes drifting off the ball. The material comes from `DomeLook`, a 4x4 sheet with one
    // random cell per rune, colored like the wisp.
    private static void Runes(Transform root)
    {
        Material mat = DomeLook.RuneMaterialPublic();
        if (mat == null || RunesPerSecond <= 0f)
            return;

        GameObject rg = new GameObject("runes");
        rg.transform.SetParent(root, false);

        ParticleSystem ps = rg.AddComponent<ParticleSystem>();
        // A new ParticleSystem may start playing as soon as it is added; it is stopped so that the
        // main settings, such as duration, can be changed, and it is started again at the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.duration = 5f;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.6f, 3.6f);
        // They leave the ball slowly and are braked below.
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.24f, 0.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.16f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
        main.startColor = new ParticleSystem.MinMaxGradient(WispColor, Color.Lerp(WispColor, Color.white, 0.4f));
        // At 1.2 per second with a 2.6 to 3.6 s life, about 3 to 4 runes are alive at once, so a
        // cap of 10 only matters at rates above roughly 2.8 per second.
        main.maxParticles = 10;
        main.gravityModifier = 0f; // they float
        var emission = ps.emission;
        emission.rateOverTime = RunesPerSecond;
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.12f;
        shape.radiusThickness = 1f;

        // Soft braking, so they slow down as they drift away.
        var vel = ps.limitVelocityOverLifetime;
        vel.enabled = true;
        // The limit of 100 is never reached at these speeds, so it is the drag alone that slows
        // the runes.
        vel.limit = new ParticleSystem.MinMaxCurve(100f);
        vel.drag = new ParticleSystem.MinMaxCurve(0.5f);
        vel.multiplyDragByParticleSize = false;
        vel.multiplyDragByParticleVelocity = false;

        // Fade in, hold, fade out.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.30f), new GradientAlphaKey(0.40f, 0.65f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);

        // A slight swell over the life.
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(1f, 1.1f)));

        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f); // barely a spin, but each rune has its own

        var tex = ps.textureSheetAnimation;
        tex.enabled = true;
        tex.numTilesX = 4;
        tex.numTilesY = 4;
        tex.animation = ParticleSystemAnimationType.WholeSheet;
        // A zero frame-over-time keeps each rune on one cell; a start frame from 0 to 15.99 picks
        // one of the 16 cells of the 4x4 sheet evenly, and the value never reaches 16.
        tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 15.99f);
        tex.cycleCount = 1;

        var pr = rg.GetComponent<ParticleSystemRenderer>();
        pr.sharedMaterial = mat;
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows = false;

        ps.Play();
    }

    // Removes the copy's behaviours (bar `LightFlicker` and `LightLod`), colliders, force fields and
    // rigidbodies. Behaviours go in several passes: some can't go while others still need them.
    private static void Strip(GameObject g)
    {
        // DestroyImmediate refuses to remove a component that another one requires through
        // RequireComponent; every pass removes the dependants, so the next pass can remove what
        // they needed. Three passes cover chains up to three deep.
        for (int pass = 0; pass < 3; pass++)
        {
            foreach (MonoBehaviour mb in g.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null || mb is LightFlicker || mb is LightLod)
                    continue;
                UnityEngine.Object.DestroyImmediate(mb);
            }
        }
        foreach (Component c in g.GetComponentsInChildren<Component>(true))
        {
            if (c == null)
                continue;
            // The force field is matched by its type name instead of its type.
            if (c is Collider || c.GetType().Name == "ParticleSystemForceField")
                UnityEngine.Object.DestroyImmediate(c);
        }
        foreach (Rigidbody rb in g.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(rb);
    }

    // Recolors lights, materials and particles to the hue and saturation of `to`, keeping each
    // color's own brightness; alpha is multiplied by `opacity`.
    internal static void Tint(GameObject g, Color to, float opacity)
    {
        float outH, outS, v;
        Color.RGBToHSV(to, out outH, out outS, out v);
        // `Recolor` reads `_alpha` as shared state, so it is set here before any recoloring; every
        // recolor of this tint uses it.
        _alpha = Mathf.Clamp01(opacity);

        foreach (Light l in g.GetComponentsInChildren<Light>(true))
            l.color = Recolor(l.color, outH, outS);
        foreach (Renderer rend in g.GetComponentsInChildren<Renderer>(true))
        foreach (Material m in RavenFx.OwnMaterials(rend))
        {
            if (m == null)
                continue;
            foreach (string p in new[] { "_Color", "_TintColor", "_EmissionColor", "_BaseColor" })
                if (m.HasProperty(p))
                    m.SetColor(p, Recolor(m.GetColor(p), outH, outS));
        }
        foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.startColor = Recolor(main.startColor, outH, outS);
            var col = ps.colorOverLifetime;
            if (col.enabled)
                col.color = Recolor(col.color, outH, outS);
            var cbs = ps.colorBySpeed;
            if (cbs.enabled)
                cbs.color = Recolor(cbs.color, outH, outS);
            var trails = ps.trails;
            if (trails.enabled)
                trails.colorOverLifetime = Recolor(trails.colorOverLifetime, outH, outS);
        }
    }

    private static Color Recolor(Color c, float h, float s)
    {
        float oldH, oldS, v;
        Color.RGBToHSV(c, out oldH, out oldS, out v);
        // Example: with a warm target of hue about 0.12 and saturation 0.3, a blue with v=0.8
        // keeps v=0.8 and takes the new hue and saturation. The final `true` allows HDR, so v
        // above 1 in emission colors is kept rather than clipped.
        Color outC = Color.HSVToRGB(h, s, v, true);
        outC.a = c.a * _alpha;
        return outC;
    }

    private static float _alpha = 1f;

    private static Gradient Recolor(Gradient g, float h, float s)
    {
        if (g == null)
            return null;
        GradientColorKey[] cks = g.colorKeys;
        for (int i = 0; i < cks.Length; i++)
            cks[i].color = Recolor(cks[i].color, h, s);
        // The new gradient takes the old one's blend mode, so stepped gradients stay stepped.
        Gradient outG = new Gradient { mode = g.mode };
        GradientAlphaKey[] aks = g.alphaKeys;
        // The gradient's color keys are recolored, but the alpha keys are only scaled by the
        // opacity, since they carry no hue.
        for (int i = 0; i < aks.Length; i++)
        {
            GradientAlphaKey k = aks[i];
            k.alpha *= _alpha;
            aks[i] = k;
        }
        outG.SetKeys(cks, aks);
        return outG;
    }

    // Min-max gradients come in several modes; each is recolored as it is.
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
            default: // RandomColor: random points on one gradient, painted once
                // In RandomColor mode the colors are stored in `gradient`, so it is recolored and
                // the mode is set back, because the gradient constructor sets Gradient mode.
                var painted = Recolor(m.gradient, h, s);
                return new ParticleSystem.MinMaxGradient(painted) { mode = ParticleSystemGradientMode.RandomColor };
        }
    }

    // The ball of the first `SE_Demister` in the game, else the `demister_ball` prefab.
    internal static GameObject Wisp()
    {
        if (ObjectDB.instance != null)
            foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
            {
                SE_Demister d = se as SE_Demister;
                if (d != null && d.m_ballPrefab != null)
                    return d.m_ballPrefab;
            }
        // This is the fallback when no `SE_Demister` is loaded or none has a ball, or it returns
        // null before the scene exists.
        return ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(WispPrefab);
    }

    // The standard "Torch" item's point light with the longest range.
    private static Light TorchLight()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Torch") : null;
        if (prefab == null)
            return null;
        Light best = null;
        foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
            if (l.type == LightType.Point && (best == null || l.range > best.range))
                best = l;
        return best;
    }

    // Settings.
    internal static float Seconds = 300f;
    internal static float RangeMultiplier = 1.25f;
    internal static float Height = 2.4f; // above her feet, over her head
    internal static Color WispColor = new Color(1f, 0.93f, 0.7f); // warm, like a torch's
    internal static float WispOpacity = 0.7f;

    // Runes drifting off the ball per second; 0 turns them off.
    internal static float RunesPerSecond = 1.2f;

    // Whether the wisp keeps its own sounds, and their volume.
    internal static bool GameSounds = true;
    internal static float SoundVolume = 0.7f;

}

// The light's life: it grows in from her shoulder, then follows her with a lag, and when the effect
// is gone it shrinks back to her shoulder and fades out with its closing sound.
internal class WispLife : MonoBehaviour
{
    internal static float InSeconds = 1.6f;
    internal static float OutSeconds = 1.3f;
    internal static float FollowLag = 0.6f; // smoothing time of the following, zero — nailed

    private Vector3 _vel;
    private Vector3 _at; // where the ball is while it follows

    internal bool Leaving { get { return _leaveStart >= 0f; } }

    private Player _pl;
    private Light[] _lights;
    private float[] _intensity; // the lights' own brightness — scaled with the whole wisp
    private ParticleSystem _runes;
    private float _start;
    private float _leaveStart = -1f;
    private float _leaveK = 1f;
    private Vector3 _leaveFrom;
    private bool _whole;
    private AudioSource _on; // the first one-shot sound, played back on closing
    private AudioSource[] _hum; // looping sounds, faded with the light
    private float[] _humVolume;
    private float _k;

    internal void Init(Player pl)
    {
        _pl = pl;
        _lights = GetComponentsInChildren<Light>(true);
        _intensity = new float[_lights.Length];
        for (int i = 0; i < _lights.Length; i++)
            _intensity[i] = _lights[i].intensity;
        var runes = transform.Find("runes");
        _runes = runes != null ? runes.GetComponent<ParticleSystem>() : null;
        System.Collections.Generic.List<AudioSource> hum = new System.Collections.Generic.List<AudioSource>();
        foreach (AudioSource s in GetComponentsInChildren<AudioSource>(true))
        {
            if (!s.enabled)
                continue;
            // The volume is scaled once, before `_humVolume` is captured, so the fades below work
            // on the already-reduced level.
            s.volume *= RavenLight.SoundVolume;
            if (s.loop)
                hum.Add(s);
            else if (_on == null && s.clip != null)
            {
                _on = s;
                SoundBack.Prepare(s.clip);
            }
        }
        _hum = hum.ToArray();
        _humVolume = new float[_hum.Length];
        for (int i = 0; i < _hum.Length; i++)
            _humVolume[i] = _hum[i].volume;
        _start = Time.time;
        _k = 0f;
        transform.localScale = Vector3.one * 0.03f;
        // The hum starts silent and grows with the light.
        for (int i = 0; i < _hum.Length; i++)
            if (_hum[i] != null)
                _hum[i].volume = 0f;
        transform.localPosition = Home();
    }

    internal void Leave()
    {
        if (Leaving)
            return;
        _leaveStart = Time.time;
        _leaveFrom = transform.localPosition;
        // Example: if the effect ends while the light is at k=0.4, it shrinks from 0.4 to 0
        // instead of jumping up to full size first.
        _leaveK = _k; // from the current size, not from 1 — if it leaves while still growing
        OffSound();
        if (_runes != null)
        {
            var em = _runes.emission; // no new runes
            em.enabled = false;
        }
    }

    // A gently swaying point over her head.
    private Vector3 Spot()
    {
        float t = Time.time;
        return new Vector3(Mathf.Sin(t * 0.7f) * 0.25f, RavenLight.Height + Mathf.Sin(t * 1.9f) * 0.12f,
                           Mathf.Cos(t * 0.6f) * 0.2f);
    }

    // Just above her shoulder, from `Shoulder.ModelOf`; without it, in `Spot`.
    private Vector3 Home()
    {
        GameObject model = _pl != null ? Shoulder.ModelOf(_pl, false) : null;
        if (model == null || _pl == null)
            return Spot();
        return _pl.transform.InverseTransformPoint(model.transform.position + Vector3.up * 0.2f);
    }

    // Size, light brightness and hum volume all follow `k`.
    private void Apply(float k)
    {
        _k = k;
        transform.localScale = Vector3.one * Mathf.Lerp(0.03f, 1f, k);
        for (int i = 0; i < _lights.Length; i++)
            if (_lights[i] != null)
                _lights[i].intensity = _intensity[i] * k;
        if (_hum != null)
            for (int i = 0; i < _hum.Length; i++)
                if (_hum[i] != null)
                    _hum[i].volume = _humVolume[i] * k;
    }

    // The closing sound: the opening one reversed, ending as the light goes out; without a reversed
    // clip the original plays whole.
    private void OffSound()
    {
        if (_on == null || _on.clip == null || _pl == null)
            return;
        AudioClip reversed = SoundBack.Get(_on.clip);
        if (reversed != null)
            SoundBack.PlayEndingAt(reversed, _on, transform.position, _pl.transform, OutSeconds + 0.15f);
        else
            SoundBack.PlayEndingAt(_on.clip, _on, transform.position, _pl.transform, _on.clip.length);
    }

    // Follows the swaying spot in world space with a smoothed lag; far jumps (teleports) are taken at once.
    private void Follow()
    {
        Vector3 target = _pl.transform.TransformPoint(Spot());
        // 225 is 15 squared: a jump of more than 15 m snaps the light at once instead of letting
        // it streak across the world.
        if (FollowLag <= 0.01f || (_at - target).sqrMagnitude > 225f)
        {
            _at = target;
            _vel = Vector3.zero;
        }
        else
            _at = Vector3.SmoothDamp(_at, target, ref _vel, FollowLag, 40f, Time.deltaTime);
        transform.position = _at;
    }

    private static float Ease(float u)
    {
        return u * u * (3f - 2f * u);
    }

    private void LateUpdate()
    {
        if (_pl == null)
        {
            UnityEngine.Object.Destroy(gameObject); // the player is gone
            return;
        }
        if (Leaving)
        {
            // Both times are held to at least 0.1 s, so a zero or negative setting cannot divide
            // by zero.
            float u = Mathf.Clamp01((Time.time - _leaveStart) / Mathf.Max(0.1f, OutSeconds));
            float e = Ease(u);
            // Back to her shoulder in an arc, shrinking.
            transform.localPosition = Vector3.Lerp(_leaveFrom, Home(), e) + Vector3.up * (Mathf.Sin(e * Mathf.PI) * 0.35f);
            Apply(_leaveK * (1f - e));
            if (u >= 1f)
                UnityEngine.Object.Destroy(gameObject);
            return;
        }
        // Apart from shrinking, a leaving light stays in the player's local space, while a whole
        // one follows in world space through `Follow`.
        float p = Mathf.Clamp01((Time.time - _start) / Mathf.Max(0.1f, InSeconds));
        if (p >= 1f)
        {
            if (!_whole)
            {
                _whole = true;
                Apply(1f);
                _vel = Vector3.zero;
                // The lag is started from the light's current world position with zero speed.
                _at = transform.position; // where it is now — no jump when it starts lagging
            }
            Follow();
            return;
        }
        float v = Ease(p);
        transform.localPosition = Vector3.Lerp(Home(), Spot(), v) + Vector3.up * (Mathf.Sin(v * Mathf.PI) * 0.35f);
        Apply(v);
    }
}

// Wings of the Wind — the spell "wings": faster movement and cheaper running for a while.
internal static class Wings
{
    internal static readonly int Hash = "RavenWatch_Wings".GetStableHashCode();
    internal const string EffectName = "RavenWatch_Wings";
    private static SE_Stats _template;

    internal static float Seconds = 20f;
    internal static float SecondsTop = 40f;
    internal static float SpeedPercent = 50f;
    internal static float RunStaminaPercent = 30f;

    /// <summary>
    /// The result is rounded to the nearest whole second.
    /// </summary>
    internal static float Duration() { return Mathf.Floor(Trust.Lerp(true, Seconds, SecondsTop) + 0.5f); }

    internal static void Start(Player p)
    {
        SE_Stats eff = RavenFx.Template(ref _template, EffectName);
        eff.m_name    = "Попутний вітер";
        eff.m_tooltip = "+" + Mathf.RoundToInt(SpeedPercent) + "% до швидкості руху, біг коштує на " + Mathf.RoundToInt(RunStaminaPercent) + "% менше витривалості";
        eff.m_icon    = AbilityIcons.ForEffect("wings", true);
        eff.m_ttl     = Mathf.Max(1f, Duration());
        // Example: 50% times a Trust multiplier of 1 gives a speed modifier of 0.5.
        eff.m_speedModifier         = Mathf.Max(0f, SpeedPercent) / 100f * Trust.Mul(true, 0.05f);
        // The value is held between 0 and 100%, so running never costs a negative amount of
        // stamina.
        eff.m_runStaminaDrainModifier = -Mathf.Clamp(RunStaminaPercent, 0f, 100f) / 100f;
        p.GetSEMan().AddStatusEffect(eff, true, 0, 0f, 0);
    }

}
}
