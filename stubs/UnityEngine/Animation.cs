// Stand-in for Unity animation types: Animator (records its parameters), controllers with their clips, override controllers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Motion : Object
    {
    }

    /// <summary>
    /// length can be set in this stub; in Unity it is read-only and comes from the clip's curves.
    /// </summary>
    public sealed class AnimationClip : Motion
    {
        /// <summary>Length in seconds.</summary>
        public float length { get; set; }
    }

    /// <summary>A controller is its list of clips (set by whoever builds it).</summary>
    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] m_clips = new AnimationClip[0];

        /// <summary>
        /// This stub adds a setter; in Unity animationClips is read-only and lists the clips the
        /// controller's states use.
        /// </summary>
        public virtual AnimationClip[] animationClips
        {
            get => (AnimationClip[])m_clips.Clone();
            set => m_clips = (AnimationClip[])(value ?? new AnimationClip[0]).Clone();
        }
    }

    /// <summary>The clips of a base controller, each possibly replaced by an override clip.</summary>
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> m_overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController()
        {
        }

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        private AnimationClip[] BaseClips() => runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : new AnimationClip[0];

        public AnimationClip this[AnimationClip originalClip]
        {
            get => m_overrides.TryGetValue(originalClip, out AnimationClip clip) ? clip : null;
            set
            {
                if (value == null) m_overrides.Remove(originalClip);
                else m_overrides[originalClip] = value;
            }
        }

        public AnimationClip this[string name]
        {
            get
            {
                foreach (AnimationClip clip in BaseClips())
                {
                    if (clip.name == name) return this[clip];
                }
                return null;
            }
            set
            {
                foreach (AnimationClip clip in BaseClips())
                {
                    if (clip.name == name) this[clip] = value;
                }
            }
        }

        /// <summary>The clips in play: each base clip, or its override.</summary>
        public override AnimationClip[] animationClips
        {
            get
            {
                AnimationClip[] clips = BaseClips();
                for (int i = 0; i < clips.Length; i++)
                {
                    if (m_overrides.TryGetValue(clips[i], out AnimationClip over) && over != null) clips[i] = over;
                }
                return clips;
            }
            set => throw new InvalidOperationException("An override controller's clips come from its base controller");
        }

        /// <summary>Fills the list with (base clip, override or null) for every clip of the base controller.</summary>
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip clip in BaseClips())
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, this[clip]));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
            {
                if (pair.Key != null) this[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>Holds its controller and records the parameters set on it (a trigger reads back through GetBool).</summary>
    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController m_controller;
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_controller;
            set => m_controller = value;
        }

        /// <summary>
        /// speed is only stored here, since this Animator plays nothing; in Unity it scales
        /// playback.
        /// </summary>
        public float speed { get; set; } = 1f;

        /// <summary>
        /// A trigger stays true here until SetBool clears it; in Unity a transition that consumes
        /// it resets it.
        /// </summary>
        public void SetTrigger(string name) => m_bools[name] = true;
        public void SetBool(string name, bool value) => m_bools[name] = value;
        public bool GetBool(string name) => m_bools.TryGetValue(name, out bool v) && v;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float v) ? v : 0f;
    }
}
