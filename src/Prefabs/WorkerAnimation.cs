/*
 * Gives each worker a swing animation matched to its role's tool. On construction it wraps the
 * Dvergr animator in an override controller and replaces its melee attack clips with a clip taken
 * from the Player prefab. That clip is the tool's entry in ToolClips, or Interact when there is
 * none. Player clips are read from the Player prefab's animator and cached in a static dictionary
 * shared by every worker. Callers then fire the swing through one trigger. PlayPickup swings only
 * when the Interact clip was applied.
 */
using System;
using System.Collections.Generic;
using DvergrWorkers.Core;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Prefabs
{
    internal sealed class WorkerAnimation
    {
        private readonly Character _character;
        private readonly WorkerRole _role;

        private const string SwingTrigger = "attack_poke";

        // Player clip used when the role's tool has no clip of its own.
        private const string DefaultClip = "Interact";

        /// <summary>Override slots that receive the player's clip.</summary>
        private static readonly string[] MeleeSlots =
        {
            "Crossbow Kolv Attack", "Staff Poke",
        };

        /// <summary>
        /// Keys are role ToolPrefab names and values are player clip names. A tool missing from
        /// this map, or a role with no tool, gets DefaultClip.
        /// </summary>
        private static readonly Dictionary<string, string> ToolClips = new Dictionary<string, string>
        {
            { "Hammer",      "hammer_Swing" },
            { "AxeIron",     "axe_swing" },
            { "Cultivator",  "swing_hoe" },
        };

        private static Dictionary<string, AnimationClip> _playerClips;
        /// <summary>
        /// Set only at the end of ApplyPlayerClip. It stays false when there is no animator or the
        /// player clip is missing, and PlayPickup then does nothing.
        /// </summary>
        private bool _swingIsUse;

        public WorkerAnimation(Character character, WorkerRole role)
        {
            _character = character;
            _role = role;
            ApplyPlayerClip();
        }

        /// <summary>
        /// Overrides the Dvergr's own swing with the player's matching animation:
        /// hammer swing for Hammer, axe swing for the axe, hoe swing for the
        /// cultivator, Interact for the rest.
        /// </summary>
        private void ApplyPlayerClip()
        {
            // The true argument includes inactive children. Without an animator or controller the
            // worker keeps its own swing.
            Animator animator = _character.GetComponentInChildren<Animator>(true);
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return;
            }

            string copied;
            // Example: ToolPrefab "AxeIron" selects "axe_swing", while any tool not listed selects
            // "Interact".
            if (string.IsNullOrEmpty(_role.ToolPrefab) || !ToolClips.TryGetValue(_role.ToolPrefab, out copied))
            {
                copied = DefaultClip;
            }

            if (!PlayerClips().TryGetValue(copied, out AnimationClip clip))
            {
                DvergrWorkersPlugin.Log.LogWarning(_role.Name + ": player clip '" + copied + "' not found, keeping the Dvergr's own swing");
                return;
            }

            // Each worker gets its own override controller wrapping the existing one, so its swaps
            // stay on this animator.
            AnimatorOverrideController controller = new AnimatorOverrideController(animator.runtimeAnimatorController);
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            // GetOverrides lists one pair per original clip. Only pairs whose original clip name
            // is in MeleeSlots get the player clip. All other pairs are written back unchanged.
            controller.GetOverrides(overrides);
            for (int i = 0; i < overrides.Count; i++)
            {
                if (Array.IndexOf(MeleeSlots, overrides[i].Key.name) >= 0)
                {
                    overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, clip);
                }
            }
            controller.ApplyOverrides(overrides);
            animator.runtimeAnimatorController = controller;

            // With the Interact clip the swing doubles as the pickup animation.
            _swingIsUse = copied == DefaultClip;
        }

        private static Dictionary<string, AnimationClip> PlayerClips()
        {
            // An empty cache is rebuilt on the next call. If the Player prefab could not be found
            // yet, a later worker tries again instead of keeping an empty map.
            if (_playerClips != null && _playerClips.Count > 0)
            {
                return _playerClips;
            }

            _playerClips = new Dictionary<string, AnimationClip>();
            GameObject player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Animator playerAnimator = player != null ? player.GetComponentInChildren<Animator>(true) : null;
            if (playerAnimator != null && playerAnimator.runtimeAnimatorController != null)
            {
                foreach (AnimationClip clip in playerAnimator.runtimeAnimatorController.animationClips)
                {
                    // When two clips share a name, the first one found is kept.
                    if (!_playerClips.ContainsKey(clip.name))
                    {
                        _playerClips[clip.name] = clip;
                    }
                }
            }
            return _playerClips;
        }

        public void PlaySwing()
        {
            _character.m_zanim.SetTrigger(SwingTrigger);
        }

        /// <summary>
        /// Swings once for a pickup, but only when the swing is the Interact clip.
        /// </summary>
        public void PlayPickup()
        {
            if (_swingIsUse)
            {
                PlaySwing();
            }
        }
    }
}
