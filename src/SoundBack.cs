namespace WeldaVex;

using System;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

/// <summary>
/// A sound played backwards. A clip that is decompressed on load is read directly; any other is
/// played once on a muted capture source and what comes out is recorded. The samples are laid out
/// in reverse order in a new clip, which is kept in memory.
/// </summary>
internal static class SoundBack
{
    /// <summary>
    /// A clip maps to null when its capture gave no frames; Get then returns null, Made returns
    /// true, and Prepare does not try it again.
    /// </summary>
    private static readonly Dictionary<AudioClip, AudioClip> Ready = [];
    /// <summary>
    /// Clips with a capture underway, so that the same clip is never captured twice at once.
    /// </summary>
    private static readonly HashSet<AudioClip> Busy = [];
    /// <summary>
    /// Looked up by reflection; when SetData is not found, Prepare does nothing, and when GetData
    /// is not found, every clip is captured by playing it.
    /// </summary>
    private static readonly MethodInfo? GetDataM = typeof(AudioClip).GetMethod("GetData", [typeof(float[]), typeof(int)]);
    private static readonly MethodInfo? SetDataM = typeof(AudioClip).GetMethod("SetData", [typeof(float[]), typeof(int)]);

    internal static AudioClip? Get(AudioClip? clip)
    {
        return clip != null && Ready.TryGetValue(clip, out AudioClip? back) ? back : null;
    }

    internal static bool Made(AudioClip? clip)
    {
        return clip != null && Ready.ContainsKey(clip);
    }

    private static readonly Dictionary<string, List<AudioClip>> Named = [];
    private static readonly Dictionary<string, AudioSource?> NamedLike = [];

    /// <summary>
    /// The clips played under a prefab name: the ZSFX variants if it has them, otherwise the clip
    /// of its first audio source. The result and that source are kept after the first look.
    /// </summary>
    private static List<AudioClip>? ClipsOf(string name)
    {
        if (Named.TryGetValue(name, out List<AudioClip>? kept))
        {
            return kept;
        }
        GameObject? prefab = RavenFx.Prefab(name);
        if (prefab == null)
        {
            return null;
        }
        kept = [];
        AudioSource? like = prefab.GetComponentInChildren<AudioSource>(true);
        ZSFX? sfx = prefab.GetComponentInChildren<ZSFX>(true);
        if (sfx != null && sfx.m_audioClips != null)
        {
            foreach (AudioClip pick in sfx.m_audioClips)
            {
                // The same clip listed twice in ZSFX counts once, so duplicates do not raise its
                // chance in the random pick.
                if (pick != null && !kept.Contains(pick))
                {
                    kept.Add(pick);
                }
            }
        }
        else if (like != null && like.clip != null)
        {
            kept.Add(like.clip);
        }
        // The empty list is cached as well, but a missing prefab is not, so it is looked up again
        // on every call.
        Named[name] = kept;
        NamedLike[name] = like;
        if (Plugin.Instance != null)
        {
            Plugin.Instance.Log("Sound backwards: " + name + " has " + kept.Count + " variant(s)");
        }
        return kept;
    }

    /// <summary>Starts making the reversed clips of a name ahead of their use.</summary>
    internal static void PrepareNamed(string name)
    {
        try
        {
            List<AudioClip>? clips = ClipsOf(name);
            if (clips == null)
            {
                return;
            }
            foreach (AudioClip clip in clips)
            {
                Prepare(clip);
            }
        }
        catch (Exception e)
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Sound backwards: " + name + " failed: " + e.Message);
            }
        }
    }

    /// <summary>Play a sound from a name, reversed, at follow, after delay seconds, at stretch times its length.</summary>
    internal static void PlayNamed(string name, Transform? follow, float delay, float stretch, float fadeIn = 0f)
    {
        PrepareNamed(name);
        // Stretch is at least 0.1, so the pitch in PlayClip is at most 10, and a negative delay or
        // fade plays at once.
        Runner.Add(name, follow, Time.time + Mathf.Max(0f, delay), Mathf.Max(0.1f, stretch), Mathf.Max(0f, fadeIn));
    }

    /// <summary>
    /// Plays queued named sounds once a reversed clip of theirs is ready; a request whose target is
    /// gone or that has waited more than three seconds past its time is dropped.
    /// </summary>
    private class Runner : MonoBehaviour
    {
        private struct Ask
        {
            public string Name;
            public Transform? Follow;
            public float At;
            public float Stretch;
            public float FadeIn;
        }

        private static Runner? _inst;
        private readonly List<Ask> _asks = [];
        private static readonly List<AudioClip> Ready_ = [];

        internal static void Add(string name, Transform? follow, float at, float stretch, float fadeIn)
        {
            if (_inst == null)
            {
                var go = new GameObject("RavenWatch_SoundBackRunner");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<Runner>();
            }
            _inst._asks.Add(new Ask { Name = name, Follow = follow, At = at, Stretch = stretch, FadeIn = fadeIn });
        }

        private void Update()
        {
            // The list is walked backwards so that RemoveAt does not skip the entry that follows.
            for (int i = _asks.Count - 1; i >= 0; i--)
            {
                Ask a = _asks[i];
                if (Time.time < a.At)
                {
                    continue;
                }
                // A request that is due but still waiting for its clip is given three seconds;
                // after that, or once its target is destroyed, it is dropped.
                if (a.Follow == null || Time.time > a.At + 3f)
                {
                    _asks.RemoveAt(i);
                    continue;
                }
                List<AudioClip>? clips = ClipsOf(a.Name);
                Ready_.Clear();
                if (clips != null)
                {
                    foreach (AudioClip c in clips)
                    {
                        if (Get(c) != null)
                        {
                            Ready_.Add(c);
                        }
                    }
                }
                if (Ready_.Count == 0)
                {
                    // The request stays queued and is checked again on the next frame.
                    continue;                 // not read yet
                }
                _asks.RemoveAt(i);
                // Only variants already reversed are picked from, so early plays may always use
                // the same one.
                AudioClip? back = Get(Ready_[UnityEngine.Random.Range(0, Ready_.Count)]);
                NamedLike.TryGetValue(a.Name, out AudioSource? like);
                // The sound is placed 1.6 units above the followed object.
                GameObject? go = PlayClip(back, like, a.Follow.position + Vector3.up * 1.6f, a.Follow, a.Stretch, 0f);
                if (go != null && a.FadeIn > 0f)
                {
                    go.AddComponent<SoundEaseIn>().Begin(go.GetComponent<AudioSource>(), a.FadeIn);
                }
            }
        }
    }

    /// <summary>
    /// Plays a clip on a new object at a position, under follow if given, with the settings of like
    /// copied over, stretched in time, skipped into and delayed. The object removes itself once the
    /// clip is over.
    /// </summary>
    internal static GameObject? PlayClip(AudioClip? clip, AudioSource? like, Vector3 at, Transform? follow, float stretch, float skip, float delay = 0f)
    {
        if (clip == null)
        {
            return null;
        }
        var host = new GameObject("RavenWatch_SoundPlay");
        if (follow != null)
        {
            host.transform.SetParent(follow, false);
        }
        host.transform.position = at;
        var a = host.AddComponent<AudioSource>();
        if (like != null)
        {
            a.outputAudioMixerGroup = like.outputAudioMixerGroup;
            a.spatialBlend = like.spatialBlend;
            a.rolloffMode = like.rolloffMode;
            a.minDistance = like.minDistance;
            a.maxDistance = like.maxDistance;
            a.volume = like.volume;
            a.dopplerLevel = like.dopplerLevel;
            a.spread = like.spread;
            a.priority = like.priority;
        }
        a.clip = clip;
        // Pitch is the inverse of stretch, so stretch 2 gives pitch 0.5 and the clip lasts twice
        // as long.
        a.pitch = 1f / Mathf.Max(0.1f, stretch);
        a.loop = false;
        // The skip is kept at least 0.05 s before the end, so some sound is always left to play.
        skip = Mathf.Clamp(skip, 0f, Mathf.Max(0f, clip.length - 0.05f));
        a.time = skip;
        if (delay > 0f)
        {
            a.PlayDelayed(delay);
        }
        else
        {
            a.Play();
        }
        // The lifetime counts the delay, the part left after the skip scaled by stretch, and half
        // a second more. For a 2 s clip, a 0.5 s skip and stretch 2, that is 0 + 3 + 0.5 = 3.5 s.
        UnityEngine.Object.Destroy(host, delay + (clip.length - skip) * Mathf.Max(0.1f, stretch) + 0.5f);
        return host;
    }

    /// <summary>
    /// A backwards sound that ends at a moment: when it is longer than what is left it is skipped
    /// into, so its end falls there, otherwise the whole of it is played after a delay.
    /// </summary>
    internal static GameObject? PlayEndingAt(AudioClip? clip, AudioSource? like, Vector3 at, Transform? follow, float endIn)
    {
        if (clip == null)
        {
            return null;
        }
        // The 0.05 s margin means a clip only a little longer than endIn is played whole, with no
        // delay, instead of being cut.
        if (clip.length > endIn + 0.05f)
        {
            GameObject? from = PlayClip(clip, like, at, follow, 1f, clip.length - endIn);
            // fade in where the skip cuts into the sound
            if (from != null)
            {
                // The fade is 0.2 s at most, and shorter when little time is left. For endIn 0.5
                // it is 0.15 s.
                from.AddComponent<SoundEaseIn>().Begin(from.GetComponent<AudioSource>(), Mathf.Min(0.2f, endIn * 0.3f));
            }
            return from;
        }
        return PlayClip(clip, like, at, follow, 1f, 0f, Mathf.Max(0f, endIn - clip.length));
    }

    /// <summary>
    /// How far into a clip the first sample above a low threshold lies, less a twentieth of a
    /// second; zero when the clip cannot be read. Kept per clip.
    /// </summary>
    internal static float QuietStart(AudioClip? clip)
    {
        if (clip == null)
        {
            return 0f;
        }
        if (Quiet.TryGetValue(clip, out float at))
        {
            return at;
        }
        at = 0f;
        try
        {
            int ch = Mathf.Max(1, clip.channels);
            var data = new float[clip.samples * ch];
            if (GetDataM != null && (bool)GetDataM.Invoke(clip, [data, 0]))
            {
                int i = 0;
                // Samples are interleaved, so i counts across all channels; dividing by ch turns
                // it into a frame count.
                while (i < data.Length && Mathf.Abs(data[i]) < 0.02f)
                {
                    i++;
                }
                // For stereo at 44100 Hz, with the first loud sample at i = 8820, this gives 8820
                // / 2 / 44100 − 0.05 = 0.05 s.
                at = Mathf.Max(0f, i / ch / (float)clip.frequency - 0.05f);
            }
        }
        catch (Exception)
        {
            // A clip that fails to read is cached as zero, so it is not read again.
            at = 0f;
        }
        Quiet[clip] = at;
        return at;
    }

    private static readonly Dictionary<AudioClip, float> Quiet = [];

    internal static void Prepare(AudioClip? clip)
    {
        if (clip == null || Ready.ContainsKey(clip) || Busy.Contains(clip) || SetDataM == null)
        {
            return;
        }
        // Only clips that are decompressed on load are read directly; when that read fails, the
        // clip is captured by playing it instead.
        if (clip.loadType == AudioClipLoadType.DecompressOnLoad && GetDataM != null && Read(clip))
        {
            return;
        }
        // Busy is set before playback starts, and only Done or Failed clears it.
        Busy.Add(clip);
        var go = new GameObject("RavenWatch_SoundBack");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var a = go.AddComponent<AudioSource>();
        a.clip = clip;
        a.spatialBlend = 0f;
        a.volume = 1f;
        a.pitch = 1f;
        a.loop = false;
        a.playOnAwake = false;
        // Priority 0 is the highest, so the capture source is the last one the mixer drops when
        // voices run short.
        a.priority = 0;
        // Listener effects and reverb are bypassed so that the recording holds only the clip
        // itself.
        a.bypassListenerEffects = true;
        a.bypassReverbZones = true;
        go.AddComponent<Catcher>().Begin(clip, a);
    }

    private static bool Read(AudioClip clip)
    {
        try
        {
            int ch = Mathf.Max(1, clip.channels);
            var data = new float[clip.samples * ch];
            if (!(bool)GetDataM!.Invoke(clip, [data, 0]))
            {
                return false;
            }
            Done(clip, data, clip.samples, ch, clip.frequency, "read");
            return true;
        }
        catch (Exception e)
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Sound backwards: " + clip.name + " could not be read: " + e.Message);
            }
            return false;
        }
    }

    private static void Failed(AudioClip clip, string why)
    {
        Busy.Remove(clip);
        if (Plugin.Instance != null)
        {
            Plugin.Instance.Log("Sound backwards: " + clip.name + " not caught (" + why + "), will try again");
        }
    }

    private static void Done(AudioClip clip, float[] data, int frames, int ch, int rate, string how)
    {
        Busy.Remove(clip);
        if (frames <= 0)
        {
            // The null entry marks the clip as finished, so it is not tried again.
            Ready[clip] = null!;
            return;
        }
        var back = new float[frames * ch];
        for (int f = 0; f < frames; f++)
        {
            for (int c = 0; c < ch; c++)
            {
                // The frame order is reversed, while the channel order within each frame is kept,
                // so stereo sides stay on their own side.
                back[(frames - 1 - f) * ch + c] = data[f * ch + c];
            }
        }
        AudioClip rev = AudioClip.Create(clip.name + "_back", frames, ch, rate, false);
        SetDataM!.Invoke(rev, [back, 0]);
        rev.hideFlags = HideFlags.HideAndDontSave;
        Ready[clip] = rev;
        if (Plugin.Instance != null)
        {
            Plugin.Instance.Log("Sound backwards: " + clip.name + " ready (" + how + ", " + (frames / (float)rate).ToString("0.00") + " s, " + ch + " ch)");
        }
    }

    /// <summary>
    /// Plays the clip once and records what the source puts out, muting it as it goes. When the
    /// source has stopped and a moment has passed, the recording, with its trailing silence cut,
    /// is reversed; a recording that came out too short is dropped so it can be tried again.
    /// </summary>
    private class Catcher : MonoBehaviour
    {
        private AudioClip _clip = null!;
        private AudioSource? _a;
        private float[]? _buf;
        private int _pos;
        private int _ch = 2;
        private int _rate;
        private volatile bool _full;
        private float _startedAt;
        private float _silentSince = -1f;

        internal void Begin(AudioClip clip, AudioSource a)
        {
            _clip = clip;
            _a = a;
            _rate = AudioSettings.outputSampleRate;
            // The buffer holds the clip plus a quarter second at the output rate, sized for the
            // speaker mode. OnAudioFilterRead may pass a different channel count, and then the
            // buffer holds more or less time than that.
            _buf = new float[Mathf.CeilToInt((clip.length + 0.25f) * _rate) * Speakers()];
            _startedAt = Time.realtimeSinceStartup;
            a.Play();
        }

        private static int Speakers()
        {
            switch (AudioSettings.GetConfiguration().speakerMode)
            {
                case AudioSpeakerMode.Mono: return 1;
                case AudioSpeakerMode.Stereo:
                case AudioSpeakerMode.Prologic: return 2;
                case AudioSpeakerMode.Quad: return 4;
                case AudioSpeakerMode.Surround: return 5;
                case AudioSpeakerMode.Mode5point1: return 6;
                default: return 8;
            }
        }

        // On the audio thread. The data is cleared once copied, so the capture is not heard.
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (_buf != null && !_full)
            {
                _ch = channels;
                int take = Math.Min(data.Length, _buf.Length - _pos);
                // take is capped by the room left, so the last block is cut off and the buffer is
                // never overrun.
                Array.Copy(data, 0, _buf, _pos, take);
                _pos += take;
                if (_pos >= _buf.Length)
                {
                    _full = true;
                }
            }
            // The output is cleared even when nothing is copied, so the capture is never heard.
            Array.Clear(data, 0, data.Length);
        }

        private void Update()
        {
            if (AudioListener.pause)
            {
                _silentSince = -1f;        // a pause is not the end of the clip
                // The start is moved forward by the paused time, so the length limit below does
                // not run out during a pause.
                _startedAt += Time.unscaledDeltaTime;
                return;
            }
            bool going = _a != null && _a.isPlaying && !_full;
            // A source still playing after the clip length plus three seconds is treated as
            // stopped.
            if (going && Time.realtimeSinceStartup - _startedAt < _clip.length + 3f)
            {
                _silentSince = -1f;
                return;
            }
            // the source stopped, or ran long enough to be taken as stopped, and a moment has
            // passed since then
            if (_silentSince < 0f)
            {
                _silentSince = Time.realtimeSinceStartup;
                return;
            }
            // The 0.2 s wait lets the audio thread finish its last blocks before the buffer is
            // read.
            if (Time.realtimeSinceStartup - _silentSince < 0.2f)
            {
                return;
            }
            int ch = Mathf.Max(1, _ch);
            int frames = _pos / ch;
            int have = frames;
            while (frames > 0)
            {
                bool quiet = true;
                for (int c = 0; c < ch; c++)
                {
                    // Trailing frames are cut while every channel stays at 0.0005 or below.
                    if (Mathf.Abs(_buf![(frames - 1) * ch + c]) > 0.0005f)
                    {
                        quiet = false;
                        break;
                    }
                }
                if (!quiet)
                {
                    break;
                }
                frames--;
            }
            // The check uses the length before the silence was cut, so a clip that is mostly quiet
            // is not taken as a failure. A recording under 60% of the clip length is retried; for
            // a 2 s clip at 48000 Hz, that means fewer than 57600 frames.
            if (have < _clip.length * _rate * 0.6f)
            {
                Failed(_clip, "only " + (have / (float)_rate).ToString("0.00") + " of " + _clip.length.ToString("0.00") + " s");
            }
            else
            {
                long slow = Slow.Start();
                Done(_clip, _buf!, frames, ch, _rate, "caught");
                Slow.End(slow, "backwards sound made (" + _clip.name + ")");
            }
            _buf = null;
            Destroy(gameObject);
        }
    }
}

/// <summary>
/// Raises the volume of an audio source from nothing to its own over a moment, then removes itself.
/// </summary>
internal class SoundEaseIn : MonoBehaviour
{
    private AudioSource? _a;
    private float _to;
    private float _len;
    private float _t0;

    internal void Begin(AudioSource a, float seconds)
    {
        _a = a;
        _to = a.volume;
        // The length is at least 0.01 s, so a zero length never divides by zero.
        _len = Mathf.Max(0.01f, seconds);
        _t0 = Time.time;
        a.volume = 0f;
    }

    private void Update()
    {
        if (_a == null)
        {
            Destroy(this);
            return;
        }
        // Time.time is scaled game time, so the fade stops while the game is paused and runs
        // faster or slower with the time scale.
        float k = Mathf.Clamp01((Time.time - _t0) / _len);
        _a.volume = _to * k;
        if (k >= 1f)
        {
            Destroy(this);
        }
    }
}
