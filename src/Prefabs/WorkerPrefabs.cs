/*
 * Creates all of the mod's prefabs through Jotunn. It clones a worker for every role and Dvergr
 * variant, one bed per role, and an input and an output chest. Worker clones lose their loot drops
 * and get the role's name, water-avoiding humanoid pathing and the role's brain component. Bed and
 * chest clones swap in the mod's component, then copy the vanilla piece's category, crafting
 * station and requirements into a Hammer piece config. A missing vanilla prefab is logged and only
 * that prefab is skipped.
 */
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Logistics;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrWorkers.Prefabs
{
    internal static class WorkerPrefabs
    {
        private const string VanillaBed = "bed";
        private const string VanillaChest = "piece_chest";

        /// <summary>
        /// Vanilla Dvergr prefabs the workers are cloned from, each with its variant name.
        /// </summary>
        public static readonly (string Prefab, string Suffix)[] Variants =
        {
            ("Dverger", ""),
            ("DvergerMage", "Mage"),
            ("DvergerMageFire", "Fire"),
            ("DvergerMageIce", "Ice"),
            ("DvergerMageSupport", "Support"),
        };

        /// <summary>
        /// Each role yields one worker per Variants entry plus one bed. For example, 3 roles give
        /// 15 worker prefabs and 3 beds, and then the two chests are added.
        /// </summary>
        public static void RegisterAll()
        {
            foreach (WorkerRole role in WorkerRoles.All)
            {
                for (int variant = 0; variant < Variants.Length; variant++)
                {
                    RegisterWorker(role, variant);
                }
                RegisterBed(role);
            }
            // The tints multiply existing material colours: bluish for the input chest, greenish
            // for the output chest.
            RegisterChest(ChestKind.Input, "$piece_dw_inputchest", new Color(0.6f, 0.8f, 1f),
                "$piece_dw_inputchest_description");
            RegisterChest(ChestKind.Output, "$piece_dw_outputchest", new Color(0.65f, 1f, 0.65f),
                "$piece_dw_outputchest_description");
        }

        private static void RegisterChest(ChestKind kind, string displayName, Color tint, string description)
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab(VanillaChest);
            if (vanilla == null)
            {
                DvergrWorkersPlugin.Log.LogError("Vanilla prefab not found: " + VanillaChest);
                return;
            }

            // The enum name forms the prefab name, for example "DW_InputChest" or
            // "DW_OutputChest".
            string prefabName = "DW_" + kind + "Chest";
            Piece source = vanilla.GetComponent<Piece>();
            GameObject chest = PrefabManager.Instance.CreateClonedPrefab(prefabName, vanilla);
            chest.GetComponent<Container>().m_name = displayName;
            // WorkerChest stores the kind as its enum name string.
            chest.AddComponent<WorkerChest>().KindName = kind.ToString();
            Tint(chest, tint);

            // Each vanilla requirement is copied by item prefab name, amount and recover flag. A
            // vanilla piece with no crafting station gives an empty string.
            PieceConfig configuration = new PieceConfig
            {
                Name = displayName,
                Description = description,
                PieceTable = "Hammer",
                Category = source.m_category.ToString(),
                CraftingStation = source.m_craftingStation != null ? source.m_craftingStation.name : "",
                Requirements = source.m_resources.Select(
                    r => new RequirementConfig { Item = r.m_resItem.name, Amount = r.m_amount, Recover = r.m_recover })
                    .ToArray(),
            };
            PieceManager.Instance.AddPiece(new CustomPiece(chest, false, configuration));
            DvergrWorkersPlugin.Log.LogInfo("Registered " + prefabName);
        }

        /// <summary>
        /// Tints every coloured material of the chest; particle renderers are left alone.
        /// </summary>
        private static void Tint(GameObject chest, Color tint)
        {
            foreach (Renderer renderer in chest.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are matched by type name and skipped.
                if (renderer.GetType().Name == "ParticleSystemRenderer")
                {
                    continue;
                }

                // Reading renderer.materials gives this renderer its own material instances to
                // tint.
                foreach (Material material in renderer.materials)
                {
                    if (material.HasProperty("_Color"))
                    {
                        // Colours multiply per channel. For example, white (1,1,1) under the
                        // output tint becomes (0.65,1,0.65).
                        material.color *= tint;
                    }
                }
            }
        }

        private static void RegisterWorker(WorkerRole role, int variant)
        {
            string basePrefab = Variants[variant].Prefab;
            // A null clone means the Dvergr base prefab was not found. It is logged and only this
            // variant is skipped.
            GameObject worker = PrefabManager.Instance.CreateClonedPrefab(role.WorkerPrefabFor(variant), basePrefab);
            if (worker == null)
            {
                DvergrWorkersPlugin.Log.LogError("Vanilla prefab not found: " + basePrefab);
                return;
            }

            // Workers drop no loot.
            CharacterDrop drop = worker.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                // The component is removed at once so the registered prefab carries no
                // CharacterDrop.
                Object.DestroyImmediate(drop);
            }

            worker.GetComponent<Character>().m_name = role.WorkerName;
            // Pathing uses the humanoid agent type that avoids water, with m_avoidWater also set.
            BaseAI pathing = worker.GetComponent<MonsterAI>();
            pathing.m_pathAgentType = Pathfinding.AgentType.HumanoidAvoidWater;
            pathing.m_avoidWater = true;
            worker.AddComponent(role.BrainType);
            PrefabManager.Instance.AddPrefab(worker);
        }

        private static void RegisterBed(WorkerRole role)
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab(VanillaBed);
            if (vanilla == null)
            {
                DvergrWorkersPlugin.Log.LogError("Vanilla prefab not found: " + VanillaBed);
                return;
            }

            Piece source = vanilla.GetComponent<Piece>();
            GameObject bed = PrefabManager.Instance.CreateClonedPrefab(role.BedPrefab, vanilla);
            // The vanilla Bed component is removed so the clone carries a WorkerBed tagged with
            // the role's name instead.
            Bed vanillaBed = bed.GetComponent<Bed>();
            if (vanillaBed != null)
            {
                Object.DestroyImmediate(vanillaBed);
            }
            bed.AddComponent<Beds.WorkerBed>().RoleName = role.Name;

            PieceConfig configuration = new PieceConfig
            {
                Name = role.BedName,
                Description = role.BedDescription,
                PieceTable = "Hammer",
                Category = source.m_category.ToString(),
                CraftingStation = source.m_craftingStation != null ? source.m_craftingStation.name : "",
                Requirements = source.m_resources.Select(r => new RequirementConfig
                {
                    Item = r.m_resItem.name,
                    Amount = r.m_amount,
                    Recover = r.m_recover,
                }).ToArray(),
            };
            PieceManager.Instance.AddPiece(new CustomPiece(bed, false, configuration));
            DvergrWorkersPlugin.Log.LogInfo("Registered " + role.BedPrefab);
        }
    }
}
