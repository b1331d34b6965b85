/*
 * Registers the game prefabs: for each role, one worker clone per entry in Variants plus one bed,
 * then a single input chest and a single output chest for all roles. Every clone is taken from a
 * vanilla prefab by name and then changed: workers lose their loot table, get the role's display
 * name and gain the role's brain component, while beds swap the vanilla Bed behaviour for
 * WorkerBed. Beds and chests become hammer pieces whose category, crafting station and build cost
 * are copied from the vanilla piece they were cloned from. A missing vanilla prefab logs an error
 * and skips only that one registration.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// Registers the prefabs the game loads itself: the worker variants and a placeable bed
    /// for each role, plus the input and output chests. All are clones of vanilla prefabs -
    /// the custom scripts are added to the copies, so the vanilla ones stay untouched.
    /// </summary>
    internal static class WorkerPrefabs
    {
        private const string VanillaBed = "bed";

        private const string VanillaChest = "piece_chest";

        public static void RegisterAll()
        {
            // With the five Variants listed below, each role yields five worker prefabs and one
            // bed.
            foreach (WorkerRole role in WorkerRoles.All)
            {
                for (int variant = 0; variant < Variants.Length; variant++)
                    RegisterWorker(role, variant);
                RegisterBed(role);
            }

            // The chests are registered after the loop, once for all roles, not once per role.
            RegisterChest(ChestKind.Input,
                "Worker Input Chest", new Color(0.6f, 0.8f, 1f),
                "Stores the materials your Dvergr workers need for their tasks. Workers within range use every input chest in their job radius, closest first.");

            RegisterChest(ChestKind.Output,
                "Worker Output Chest", new Color(0.65f, 1f, 0.65f),
                "Collects what your Dvergr workers produce. Workers within range use every output chest in their job radius, closest first.");
        }

        private static void RegisterChest(
            ChestKind kind, string displayName, Color tint, string description)
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab(VanillaChest);
            if (vanilla == null)
            {
                DvergrWorkersPlugin.Log.LogError("Vanilla prefab not found: " + VanillaChest);
                return;
            }

            // The enum name goes into the key, so ChestKind.Input gives "DW_InputChest" and
            // ChestKind.Output gives "DW_OutputChest".
            string cloneKey = "DW_" + kind + "Chest";
            Piece vanillaPiece = vanilla.GetComponent<Piece>();

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(cloneKey, vanilla);

            Container container = prefab.GetComponent<Container>();
            container.m_name = displayName;

            var chest = prefab.AddComponent<WorkerChest>();
            // The kind is stored as its enum name text, "Input" or "Output".
            chest.KindName = kind.ToString();

            Tint(prefab, tint);

            // The config mirrors the vanilla chest, so the new piece sits in the same hammer
            // category and costs the same as a plain chest. A vanilla chest without a crafting
            // station maps to an empty station name.
            PieceConfig config = new PieceConfig
            {
                Name = displayName,
                Description = description,
                PieceTable = "Hammer",
                Category = vanillaPiece.m_category.ToString(),
                CraftingStation = vanillaPiece.m_craftingStation != null
                    ? vanillaPiece.m_craftingStation.name : "",
                Requirements = vanillaPiece.m_resources.Select(r => new RequirementConfig
                {
                    Item = r.m_resItem.name,
                    Amount = r.m_amount,
                    Recover = r.m_recover
                }).ToArray()
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
            DvergrWorkersPlugin.Log.LogInfo("Registered " + cloneKey);
        }

        /// <param name="tint">Multiplied into the chest's materials.</param>
        private static void Tint(GameObject chest, Color tint)
        {
            // Passing true also tints renderers on inactive children.
            foreach (Renderer renderer in chest.GetComponentsInChildren<Renderer>(true))
            {
                // particle materials have no usable _Color to multiply
                if (renderer.GetType().Name == "ParticleSystemRenderer")
                    continue;

                // materials, not sharedMaterials: this clones the renderer's materials
                // and changes THEIR color
                foreach (Material material in renderer.materials)
                {
                    // The tint is multiplied per channel, so a white material tinted (0.6, 0.8, 1)
                    // comes out light blue. Alpha is unchanged because the tint's alpha defaults
                    // to 1.
                    if (material.HasProperty("_Color"))
                        material.color = material.color * tint;
                }
            }
        }

        private static void RegisterWorker(WorkerRole role, int variant)
        {
            string baseName = Variants[variant].Prefab;

            // The clone key depends on both the role and the variant index, which keeps each
            // role's five bodies apart.
            string cloneKey = role.WorkerPrefabFor(variant);
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(cloneKey, baseName);

            // The clone is made from a name here, so a missing base prefab only shows up as a null
            // result.
            if (prefab == null)
            {
                DvergrWorkersPlugin.Log.LogError("Vanilla prefab not found: " + baseName);
                return;
            }

            CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
            if (drops != null)
                Object.DestroyImmediate(drops);  // no loot from our workers

            prefab.GetComponent<Character>().m_name = role.WorkerName;
            // The brain is added by its runtime type, so each role can supply its own subclass.
            prefab.AddComponent(role.BrainType);

            // Workers are added as plain prefabs, not pieces, so they do not appear on the hammer.
            PrefabManager.Instance.AddPrefab(prefab);
        }

        private static void RegisterBed(WorkerRole role)
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab(VanillaBed);
            if (vanilla == null)
            {
                DvergrWorkersPlugin.Log.LogError("Vanilla prefab not found: " + VanillaBed);
                return;
            }

            Piece vanillaPiece = vanilla.GetComponent<Piece>();

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(role.BedPrefab, vanilla);

            // The vanilla bed behaviour is for players: a worker bed does not keep it
            Bed bed = prefab.GetComponent<Bed>();
            // Only a Bed that is actually present is removed; WorkerBed is added either way.
            if (bed != null)
                Object.DestroyImmediate(bed);

            var workerBed = prefab.AddComponent<WorkerBed>();
            // The bed is tied to its role only through this name string.
            workerBed.RoleName = role.Name;

            PieceConfig config = new PieceConfig
            {
                Name = role.BedName,
                Description = role.BedDescription,
                PieceTable = "Hammer",
                Category = vanillaPiece.m_category.ToString(),
                CraftingStation = vanillaPiece.m_craftingStation != null
                    ? vanillaPiece.m_craftingStation.name : "",
                Requirements = vanillaPiece.m_resources.Select(r => new RequirementConfig
                {
                    Item = r.m_resItem.name,
                    Amount = r.m_amount,
                    Recover = r.m_recover
                }).ToArray()
            };

            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
            DvergrWorkersPlugin.Log.LogInfo("Registered " + role.BedPrefab);
        }

        /// <summary>
        /// Worker variants by body: the vanilla prefab each one is cloned from, and its label.
        /// </summary>
        public static readonly (string Prefab, string Suffix)[] Variants =
        {
            ("Dverger", ""),
            ("DvergerMage", "Mage"),
            ("DvergerMageFire", "Fire"),
            ("DvergerMageIce", "Ice"),
            ("DvergerMageSupport", "Support")
        };
    }
}
