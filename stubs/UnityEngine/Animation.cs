// Stand-in for the Unity engine's animation types: the animator keeps its settings, the state it
// was told to play and the triggers it was given; no state machine runs and no pose is sampled.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }

    public partial class AnimationClip : Object
    {
        float m_length;
        bool m_isLooping;

        // Set by whoever builds the clip (the engine reads them from the asset).
        public float length { get => m_length; set => m_length = value; }
        public bool isLooping { get => m_isLooping; set => m_isLooping = value; }

        // No pose is sampled.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class RuntimeAnimatorController : Object
    {
        AnimationClip[] m_clips = new AnimationClip[0];

        public AnimationClip[] animationClips
        {
            get => (AnimationClip[])m_clips.Clone();
            set => m_clips = value == null ? new AnimationClip[0] : (AnimationClip[])value.Clone();
        }
    }

    public partial struct AnimatorStateInfo
    {
        int m_fullPathHash;
        float m_normalizedTime;
        float m_length;

        internal AnimatorStateInfo(int fullPathHash, float normalizedTime, float length)
        {
            m_fullPathHash = fullPathHash;
            m_normalizedTime = normalizedTime;
            m_length = length;
        }

        public int fullPathHash => m_fullPathHash;
        public float normalizedTime => m_normalizedTime;
        public float length => m_length;

        // There is no state machine, so no state carries a tag.
        public bool IsTag(string tag) => false;
    }

    public partial struct AnimatorClipInfo
    {
        AnimationClip m_clip;

        internal AnimatorClipInfo(AnimationClip clip)
        {
            m_clip = clip;
        }

        public AnimationClip clip => m_clip;
    }

    public partial class Animator : Behaviour
    {
        RuntimeAnimatorController m_controller;
        float m_speed = 1f;
        bool m_applyRootMotion;
        bool m_fireEvents = true;
        AnimatorCullingMode m_cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // The state last played (a state is taken to be named after its clip) and the seconds
        // spent in it.
        int m_state;
        float m_stateTime;
        // Replaced, never changed in place, so a cloned animator keeps its own set.
        HashSet<string> m_triggers = new HashSet<string>();

        public RuntimeAnimatorController runtimeAnimatorController { get => m_controller; set => m_controller = value; }
        public float speed { get => m_speed; set => m_speed = value; }
        public bool applyRootMotion { get => m_applyRootMotion; set => m_applyRootMotion = value; }
        public bool fireEvents { get => m_fireEvents; set => m_fireEvents = value; }
        public AnimatorCullingMode cullingMode { get => m_cullingMode; set => m_cullingMode = value; }

        // Ready once it has a controller and its object is active.
        public bool isInitialized => m_controller != null && gameObject.activeInHierarchy;

        // A stable hash of a state, tag or parameter name (FNV-1a), never 0 for a non-empty name.
        public static int StringToHash(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h == 0 ? 1 : (int)h;
            }
        }

        public void SetTrigger(string name)
        {
            HashSet<string> set = new HashSet<string>(m_triggers);
            set.Add(name);
            m_triggers = set;
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            m_state = stateNameHash;
            m_stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength();
        }

        // No blending: the new state starts at once.
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            Play(stateHashName, layer, float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset);
        }

        public void Rebind()
        {
            m_state = 0;
            m_stateTime = 0f;
            m_triggers = new HashSet<string>();
        }

        // Only the time in the current state moves on.
        public void Update(float deltaTime)
        {
            m_stateTime += deltaTime * m_speed;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            float length = StateLength();
            return new AnimatorStateInfo(m_state, m_stateTime / length, length);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default(AnimatorStateInfo);

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            AnimationClip clip = StateClip();
            return clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo(clip) };
        }

        // A state without a clip of its own counts as one second long.
        float StateLength()
        {
            AnimationClip clip = StateClip();
            return clip != null && clip.length > 0f ? clip.length : 1f;
        }

        AnimationClip StateClip()
        {
            if (m_state == 0 || m_controller == null) return null;
            foreach (AnimationClip c in m_controller.animationClips)
            {
                if (c != null && StringToHash(c.name) == m_state) return c;
            }
            return null;
        }
    }
}

namespace UnityEngine.Animations
{
    public partial class ParentConstraint : UnityEngine.Behaviour { }
}
