using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// One growable kind of plant. Everything about it is read from the game's
    /// own definitions at startup rather than copied by name, so planted food,
    /// modded plants and differences between game versions are not missed.
    /// </summary>
    internal sealed class PlantType
    {
        public GameObject Prefab;
        public Piece Piece;
        public Plant Plant;

        /// <summary>Shared name of the item the game consumes when planting.</summary>
        public string RequiredShared;
        /// <summary>
        /// Number of the planting item used each time; read as at least 1.
        /// </summary>
        public int Amount;

        /// <summary>
        /// Planted from an item that is not named like a seed, while the
        /// harvest yields something that is.
        /// </summary>
        public bool Raw;

        /// <summary>Shared name of the item harvesting produces.</summary>
        public string YieldShared;

        /// <summary>
        /// Name that ties a crop's forms together: the harvest for plants grown
        /// from seeds, otherwise the item planted.
        /// </summary>
        public string Family;
        public bool IsTree;
        /// <summary>
        /// Prefab names of the grown forms; filled only for trees.
        /// </summary>
        public HashSet<string> GrownNames = new HashSet<string>();
    }

    internal static class PlantCatalogue
    {
        private const string CultivatorPrefab = "Cultivator";

        /// <summary>Extra margin on top of the plant's own grow radius.</summary>
        public const float SpacingMargin = 0.4f;

        private static List<PlantType> _all;

        public static List<PlantType> All
        {
            get
            {
                // A failed load leaves an empty list, not null, so it is not retried.
                if (_all == null)
                {
                    Load();
                }
                return _all;
            }
        }

        public static IEnumerable<PlantType> Crops
        {
            get { return All.Where(t => !t.IsTree); }
        }

        public static IEnumerable<PlantType> Trees
        {
            get { return All.Where(t => t.IsTree); }
        }

        /// <summary>Shared names of the items trees are planted from.</summary>
        public static HashSet<string> TreeSeedNames
        {
            // A new set on each read, so changing it does not touch the catalogue.
            get { return new HashSet<string>(Trees.Select(t => t.RequiredShared)); }
        }

        /// <summary>
        /// True for things named like a seed. Name-based and deliberately loose,
        /// so it also catches planted food without naming every crop.
        /// </summary>
        public static bool IsSeedName(string sharedName)
        {
            // Any name holding "seed" in any case matches, seed bags and seeds as well.
            return sharedName.ToLowerInvariant().Contains("seed");
        }

        /// <summary>Which catalogue entry a grown plant or its seedling belongs to.</summary>
        public static PlantType Of(GameObject go)
        {
            string name = Utils.GetPrefabName(go);
            // A crop is found by its planted prefab name only; a tree also by any of its grown
            // forms.
            return All.FirstOrDefault(t => t.Prefab.name == name
                || (t.IsTree && t.GrownNames.Contains(name)));
        }

        /// <summary>True when the spot's biome is one this plant will grow in.</summary>
        public static bool BiomeAllows(PlantType type, Vector3 p)
        {
            Heightmap.Biome biome = Heightmap.FindBiome(p);
            // A zero biome restriction on the piece means no extra limit; otherwise both the piece
            // and the plant have to allow the spot.
            if (type.Piece.m_onlyInBiome != 0 && (biome & type.Piece.m_onlyInBiome) == 0)
            {
                return false;
            }
            return (biome & type.Plant.m_biome) != 0;
        }

        private static void Load()
        {
            _all = new List<PlantType>();
            GameObject cultivator = ObjectDB.instance.GetItemPrefab(CultivatorPrefab);
            PieceTable table = cultivator != null
                ? cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
                : null;
            if (table == null)
            {
                DvergrWorkersPlugin.Log.LogError("Cultivator piece table not found");
                return;
            }

            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab.GetComponent<Piece>();
                Plant plant = prefab.GetComponent<Plant>();
                // Only free-standing plants that grow into something and cost
                // an item to plant are catalogued.
                if (piece == null || plant == null || plant.m_grownPrefabs.Length == 0 || plant.m_attachDistance > 0f)
                {
                    continue;
                }
                if (piece.m_resources.Length == 0 || piece.m_resources[0].m_resItem == null)
                {
                    continue;
                }
                // Only the first grown form decides tree or crop and, for crops, the harvest.
                GameObject grown = plant.m_grownPrefabs[0];
                string sharedName = piece.m_resources[0].m_resItem.m_itemData.m_shared.m_name;
                int amount = Math.Max(1, piece.m_resources[0].m_amount);

                // Trees are told apart by a TreeBase on the grown form and take their family from
                // the planting item.
                if (grown.GetComponent<TreeBase>() != null)
                {
                    _all.Add(new PlantType
                    {
                        Prefab = prefab, Piece = piece, Plant = plant,
                        RequiredShared = sharedName, Amount = amount,
                        IsTree = true,
                        Family = sharedName,
                        GrownNames = new HashSet<string>(plant.m_grownPrefabs.Select(g => g.name))
                    });
                    DvergrWorkersPlugin.Log.LogInfo("Tree: " + prefab.name + " (needs " + sharedName + ", room "
                        + plant.m_growRadius + "m, grows " + string.Join("/", plant.m_grownPrefabs.Select(g => g.name)) + ")");
                    continue;
                }

                Pickable pickable = grown.GetComponent<Pickable>();
                if (pickable == null || pickable.m_itemPrefab == null)
                {
                    continue;
                }
                string yield = pickable.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                PlantType type = new PlantType
                {
                    Prefab = prefab, Piece = piece, Plant = plant,
                    RequiredShared = sharedName, Amount = amount,
                    Raw = IsSeedName(yield) && !IsSeedName(sharedName),
                    YieldShared = yield,
                    Family = IsSeedName(sharedName) ? yield : sharedName
                };
                _all.Add(type);
                DvergrWorkersPlugin.Log.LogInfo("Farmer crop: " + prefab.name + " (needs " + sharedName
                    + ", room " + plant.m_growRadius + "m, yields " + yield
                    + (type.Raw ? ", raw" : "") + ", family " + type.Family + ")");
            }
        }
    }
}
