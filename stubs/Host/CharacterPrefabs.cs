// Stand-in for the game's character prefabs: the five Dvergr, the Player, a hostile Greydwarf and a training dummy.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandInHost
{
    public static class CharacterPrefabs
    {
        /// <summary>The Dvergr prefabs the plug-in clones its workers from, with their names.</summary>
        public static readonly (string Prefab, string Name)[] Dvergr =
        {
            ("Dverger", "Dvergr rogue"),
            ("DvergerMage", "Dvergr mage"),
            ("DvergerMageFire", "Dvergr fire mage"),
            ("DvergerMageIce", "Dvergr ice mage"),
            ("DvergerMageSupport", "Dvergr support mage"),
        };

        /// <summary>
        /// Makes the prefabs under root (inactive, so they never wake) and registers them in
        /// ZNetScene. Run after the item prefabs: the Dvergr carry the "DvergerArbalest" item.
        /// </summary>
        public static void Build(Transform root)
        {
            foreach (var (prefab, name) in Dvergr)
            {
                BuildDvergr(root, prefab, name);
            }
            BuildPlayer(root);
            BuildGreydwarf(root);
            BuildTrainingDummy(root);
        }

        private static void BuildDvergr(Transform root, string prefabName, string name)
        {
            GameObject go = Body(root, prefabName, 1.5f);
            Animated(go, "Crossbow Kolv Attack", "Staff Poke", "Crossbow Kolv Reload", "Idle", "Walk");
            var humanoid = AddCharacter<Humanoid>(go, name, Character.Faction.Dverger, 200f);
            humanoid.m_walkSpeed = 2f;
            humanoid.m_runSpeed = 5f;
            GameObject weapon = ItemPrefab("DvergerArbalest");
            humanoid.m_randomWeapon = weapon != null ? new[] { weapon } : new GameObject[0];
            AddMonsterAI(go, 3f);
            var talk = go.AddComponent<NpcTalk>();
            talk.m_greetRange = 10f;
            talk.m_byeRange = 15f;
            talk.m_maxRange = 20f;
            talk.m_randomGreets = new List<string> { "Well met, traveller.", "Hail, friend of the Dvergr." };
            talk.m_randomGoodbye = new List<string> { "Safe travels.", "Until we meet again." };
            go.AddComponent<CharacterDrop>();
            Register(go);
        }

        private static void BuildPlayer(Transform root)
        {
            GameObject go = Body(root, "Player", 1.8f);
            Animated(go, "hammer_Swing", "axe_swing", "swing_hoe", "Interact", "Idle", "Walk");
            var player = AddCharacter<Player>(go, "Player", Character.Faction.Players, 100f);
            player.m_walkSpeed = 2f;
            player.m_runSpeed = 7f;
            Register(go);
        }

        private static void BuildGreydwarf(Transform root)
        {
            GameObject go = Body(root, "Greydwarf", 1.6f);
            var humanoid = AddCharacter<Humanoid>(go, "Greydwarf", Character.Faction.ForestMonsters, 40f);
            humanoid.m_walkSpeed = 2f;
            humanoid.m_runSpeed = 4.5f;
            var ai = AddMonsterAI(go, 2f);
            ai.m_unarmedDamage = new HitData.DamageTypes { m_slash = 10f };
            Register(go);
        }

        private static void BuildTrainingDummy(Transform root)
        {
            GameObject go = Body(root, "TrainingDummy", 1.8f);
            AddCharacter<Character>(go, "Training dummy", Character.Faction.TrainingDummy, 100000f);
            Register(go);
        }

        /// <summary>A body on the character layer: its ZNetView first (so its ZDO exists before the rest wake), a capsule, a rigidbody and ZSyncAnimation.</summary>
        private static GameObject Body(Transform root, string prefabName, float height)
        {
            var go = new GameObject(prefabName);
            go.transform.SetParent(root, false);
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<ZNetView>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.height = height;
            capsule.radius = 0.4f;
            capsule.center = new Vector3(0f, height * 0.5f, 0f);
            go.AddComponent<Rigidbody>();
            go.AddComponent<ZSyncAnimation>();
            return go;
        }

        /// <summary>Adds the character (or Humanoid, or Player) with its name, faction and health.</summary>
        private static T AddCharacter<T>(GameObject go, string name, Character.Faction faction, float health) where T : Character
        {
            T character = go.AddComponent<T>();
            character.m_name = name;
            character.m_faction = faction;
            character.m_health = health;
            return character;
        }

        /// <summary>Adds the AI: it sees 20 m and attacks within its attack range every 2 s.</summary>
        private static MonsterAI AddMonsterAI(GameObject go, float attackRange)
        {
            var ai = go.AddComponent<MonsterAI>();
            ai.m_viewRange = 20f;
            ai.m_attackRange = attackRange;
            ai.m_attackInterval = 2f;
            return ai;
        }

        /// <summary>The model child with an Animator whose controller holds clips of those names.</summary>
        private static void Animated(GameObject go, params string[] clipNames)
        {
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            var clips = Array.ConvertAll(clipNames, n => new AnimationClip { name = n, length = 1f });
            var controller = new RuntimeAnimatorController { name = go.name + "Controller", animationClips = clips };
            visual.AddComponent<Animator>().runtimeAnimatorController = controller;
        }

        private static GameObject ItemPrefab(string name)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return item != null ? item : ZNetScene.instance?.GetPrefab(name);
        }

        private static void Register(GameObject prefab)
        {
            ZNetScene.instance.m_prefabs.Add(prefab);
            ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }
}
