using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrWorkers.Roles.Farmer
{
    /// <summary>A plantable away from the cultivator, read once off the piece
    /// table that defines it rather than copied into our source.</summary>
    internal sealed class PlantType
    {
        public GameObject Prefab;
        public Piece Piece;
        public Plant Plant;
        public string RequiredShared;
        public int Amount;
        /// <summary>Planted from a non-seed item and picked as a seed.</summary>
        public bool Raw;
        public bool IsTree;
        /// <summary>The produce name shared by a crop and its seed planting;
        /// for a tree, the item that plants it.</summary>
        public string Family;
        /// <summary>What picking the grown crop yields. Null for trees.</summary>
        public string YieldShared;
        /// <summary>Every asset a tree can grow into.</summary>
        public HashSet<string> GrownNames = new HashSet<string>();
    }

    /// <summary>
    /// The farmer's plantable set, read off the Cultivator's own piece table:
    /// amounts, biomes and growth data all come from the pieces, so a balance
    /// change in the game doesn't go stale here. Hanging plants and crops
    /// without a pickable yield are left out.
    /// </summary>
    internal static class PlantCatalogue
    {
        private const string CultivatorPrefab = "Cultivator";
        /// <summary>
        /// Null until All is first read. Load needs ObjectDB to be ready by then.
        /// </summary>
        private static List<PlantType> _all;

        /// <summary>Margin over the two footprints so a patch's edges don't touch.</summary>
        public const float SpacingMargin = 0.4f;

        /// <summary>
        /// If the cultivator table is missing, Load leaves an empty list behind. All then stays
        /// empty and is never reloaded.
        /// </summary>
        public static List<PlantType> All { get { if (_all == null) Load(); return _all; } }
        public static IEnumerable<PlantType> Crops => All.Where(t => !t.IsTree);
        public static IEnumerable<PlantType> Trees => All.Where(t => t.IsTree);

        /// <summary>Cache of <see cref="TreeSeedNames"/> plus the list it was built from,
        /// so a reload of the plant catalogue can't serve a stale set.</summary>
        private static HashSet<string> _treeSeedNames;
        private static List<PlantType> _treeSeedNamesFor;

        /// <summary>Item names that plant the trees. Cached, with
        /// <see cref="All"/> as the invalidation.</summary>
        public static HashSet<string> TreeSeedNames
        {
            get
            {
                var all = All;
                // Compared by reference, so a freshly loaded list always rebuilds the set.
                if (_treeSeedNames == null || _treeSeedNamesFor != all)
                {
                    var names = new HashSet<string>();
                    foreach (var name in Trees.Select(t => t.RequiredShared)) names.Add(name);
                    _treeSeedNames = names;
                    _treeSeedNamesFor = all;
                }
                return _treeSeedNames;
            }
        }

        /// <summary>Whether an item name contains "seed", in any case.</summary>
        public static bool IsSeedName(string sharedName) =>
            sharedName.IndexOf("seed", System.StringComparison.InvariantCultureIgnoreCase) >= 0;

        /// <summary>The catalogue entry building a given prefab; for a tree,
        /// also any form it grows into.</summary>
        public static PlantType Of(GameObject go)
        {
            var name = Utils.GetPrefabName(go);
            // The first match wins. A grown tree form resolves to the planting that grows it.
            return All.FirstOrDefault(t => t.Prefab.name == name ||
                (t.IsTree && t.GrownNames.Contains(name)));
        }

        /// <summary>The piece's own rule re-asked at a point.</summary>
        public static bool BiomeAllows(PlantType type, Vector3 p) => BiomeAllows(type, Heightmap.FindBiome(p));

        /// <summary>The piece's own rule re-asked per biome, for planning.</summary>
        public static bool BiomeAllows(PlantType type, Heightmap.Biome biome) =>
            (type.Piece.m_onlyInBiome == Heightmap.Biome.None ||
             (biome & type.Piece.m_onlyInBiome) != Heightmap.Biome.None) &&
            ((biome & type.Plant.m_biome) != Heightmap.Biome.None);

        private static void Load()
        {
            _all = new List<PlantType>();
            var cultivator = ObjectDB.instance.GetItemPrefab(CultivatorPrefab);
            var table = cultivator != null ? cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table == null) { DvergrWorkersPlugin.Log.LogError("Cultivator piece table not found"); return; }

            foreach (var prefab in table.m_pieces)
            {
                var piece = prefab.GetComponent<Piece>();
                var plant = prefab.GetComponent<Plant>();
                // Skips pieces that are not plants or have nothing to grow into.
                if (piece == null || plant == null || plant.m_grownPrefabs.Length == 0) continue;
                // Vinetrees sit on hanging cultivators; the farmer works the ground.
                if (plant.m_attachDistance > 0f) continue;
                // Only the first resource is taken as what plants the piece.
                if (piece.m_resources.Length == 0 || piece.m_resources[0].m_resItem == null) continue;
                // The first grown prefab alone decides whether the entry is a tree or a crop.
                var grown = plant.m_grownPrefabs[0];
                var required = piece.m_resources[0].m_resItem.m_itemData.m_shared.m_name;
                // Amount is at least 1, even when the piece lists 0.
                var amount = System.Math.Max(1, piece.m_resources[0].m_amount);

                // Trees: grown from seed.
                if (grown.GetComponent<TreeBase>() != null)
                {
                    _all.Add(new PlantType
                    {
                        Prefab = prefab, Piece = piece, Plant = plant,
                        RequiredShared = required, Amount = amount, IsTree = true,
                        Family = required,
                        GrownNames = new HashSet<string>(plant.m_grownPrefabs.Select(g => g.name))
                    });
                    DvergrWorkersPlugin.Log.LogInfo($"Tree: {prefab.name} (needs {required}, " +
                        $"room {plant.m_growRadius}m, grows {string.Join("/", plant.m_grownPrefabs.Select(g => g.name))})");
                    continue;
                }

                var pickable = grown.GetComponent<Pickable>();
                // Crops whose grown form has no pickable item are left out.
                if (pickable == null || pickable.m_itemPrefab == null) continue;
                var product = pickable.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                var type = new PlantType
                {
                    Prefab = prefab, Piece = piece, Plant = plant,
                    RequiredShared = required, Amount = amount,
                    // A planting from seed and one from produce share the
                    // produce's name as their family.
                    Raw = IsSeedName(product) && !IsSeedName(required),
                    YieldShared = product,
                    Family = IsSeedName(required) ? product : required
                };
                _all.Add(type);
                DvergrWorkersPlugin.Log.LogInfo($"Farmer crop: {prefab.name} (needs {required}, " +
                    $"room {plant.m_growRadius}m, yields {product}{(type.Raw ? ", raw" : "")}, family {type.Family})");
            }
        }
    }
}
