// Stand-in for the game's piece and world-object prefabs: what the Hammer and the Cultivator build, the machines, trees, logs, stumps, a rock and the crops, in ZNetScene.
using System.Collections.Generic;
using UnityEngine;

namespace StandInHost
{
    public static class PiecePrefabs
    {
        /// <summary>Built after the items: pieces go into the Hammer's table, plantings into the Cultivator's.</summary>
        public static void Build(Transform root)
        {
            BuildPieces(root);
            BuildMachines(root);
            BuildFires(root);
            BuildStations(root);
            BuildTrees(root);
            BuildCrops(root);
        }

        // ----- building pieces ------------------------------------------------------------------

        private static void BuildPieces(Transform root)
        {
            GameObject workbench = BuildPiece(root, "piece_workbench", "Workbench", Piece.PieceCategory.Crafting, null, ("Wood", 10));
            workbench.AddComponent<CraftingStation>().m_name = workbench.GetComponent<Piece>().m_name;
            Box(workbench, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f));
            CraftingStation station = workbench.GetComponent<CraftingStation>();

            GameObject bed = BuildPiece(root, "bed", "Bed", Piece.PieceCategory.Furniture, station, ("Wood", 8));
            bed.AddComponent<Bed>();
            Box(bed, new Vector3(0f, 0.25f, 0f), new Vector3(1.2f, 0.5f, 2.2f));

            GameObject chest = BuildPiece(root, "piece_chest", "Chest", Piece.PieceCategory.Furniture, station, ("Wood", 10));
            Container container = chest.AddComponent<Container>();
            container.m_name = "$piece_chest";
            container.m_width = 5;
            container.m_height = 2;
            Box(chest, new Vector3(0f, 0.4f, 0f), new Vector3(1.2f, 0.8f, 0.8f));

            GameObject wall = BuildPiece(root, "wood_wall", "Wood wall", Piece.PieceCategory.BuildingWorkbench, station, ("Wood", 2));
            Box(wall, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f));

            GameObject floor = BuildPiece(root, "wood_floor", "Wood floor", Piece.PieceCategory.BuildingWorkbench, station, ("Wood", 2));
            Box(floor, new Vector3(0f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f));

            // A roof standing on its posts: its boards are 3 m up, so it covers what is placed under it.
            GameObject roof = BuildPiece(root, "wood_roof", "Wood roof", Piece.PieceCategory.BuildingWorkbench, station, ("Wood", 2));
            Box(roof, new Vector3(0f, 3f, 0f), new Vector3(4f, 0.2f, 4f));
        }

        // ----- machines (Smelter) ------------------------------------------------------------------

        private static void BuildMachines(Transform root)
        {
            Smelter kiln = Machine(root, "charcoal_kiln", "Charcoal kiln", null, 0, 25, 15f, ("Stone", 20));
            Convert(kiln, "Wood", "Coal");

            Smelter smelter = Machine(root, "smelter", "Smelter", "Coal", 20, 10, 30f, ("Stone", 50));
            smelter.m_fuelPerProduct = 2;
            Convert(smelter, "CopperOre", "Copper");
            Convert(smelter, "TinOre", "Tin");
            Convert(smelter, "IronScrap", "Iron");

            Smelter furnace = Machine(root, "blastfurnace", "Blast furnace", "Coal", 20, 10, 30f, ("Stone", 20), ("Iron", 10));
            furnace.m_fuelPerProduct = 2;
            Convert(furnace, "BlackMetalScrap", "BlackMetal");

            // The windmill and the spinning wheel keep what they make until it is taken out.
            Smelter windmill = Machine(root, "windmill", "Windmill", null, 0, 50, 10f, ("Wood", 20), ("Stone", 20));
            windmill.m_windmill = true;
            windmill.m_spawnStack = true;
            Convert(windmill, "Barley", "BarleyFlour");

            Smelter wheel = Machine(root, "piece_spinningwheel", "Spinning wheel", null, 0, 40, 10f, ("FineWood", 10));
            wheel.m_spawnStack = true;
            Convert(wheel, "Flax", "LinenThread");

            Smelter refinery = Machine(root, "eitrrefinery", "Eitr refinery", "SoftTissue", 20, 20, 30f, ("Stone", 20), ("Iron", 5));
            Convert(refinery, "Sap", "Eitr");

            Smelter frostKiln = Machine(root, "piece_FrostKiln", "Frost kiln", null, 0, 20, 20f, ("Stone", 20));
            Convert(frostKiln, "FreezeGland", "FrozenFuel");

            // A fuel-only heater: no conversions; each m_secPerProduct burns one fuel.
            Machine(root, "piece_bathtub", "Hot tub", "Wood", 10, 0, 600f, ("FineWood", 10));

            GameObject sap = BuildPiece(root, "piece_sapcollector", "Sap extractor", Piece.PieceCategory.Crafting, null, ("Copper", 5));
            Box(sap, new Vector3(0f, 0.5f, 0f), new Vector3(0.6f, 1f, 0.6f));
            SapCollector collector = Extractor<SapCollector>(sap);
            collector.m_name = sap.GetComponent<Piece>().m_name;
            collector.m_spawnItem = Item("Sap");
        }

        private static Smelter Machine(Transform root, string name, string english, string fuel, int maxFuel, int maxOre, float secPerProduct, params (string Item, int Amount)[] cost)
        {
            GameObject go = BuildPiece(root, name, english, Piece.PieceCategory.Crafting, null, cost);
            Box(go, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f));
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_name = go.GetComponent<Piece>().m_name;
            smelter.m_fuelItem = fuel != null ? Item(fuel) : null;
            smelter.m_maxFuel = maxFuel;
            smelter.m_maxOre = maxOre;
            smelter.m_secPerProduct = secPerProduct;
            smelter.m_outputPoint = Point(go, "output", new Vector3(0f, 0.5f, 1.8f));
            return smelter;
        }

        private static void Convert(Smelter smelter, string from, string to)
        {
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(from), m_to = Item(to) });
        }

        // ----- fires (Fireplace, ShieldGenerator) ------------------------------------------------

        private static void BuildFires(Transform root)
        {
            GameObject pit = BuildPiece(root, "fire_pit", "Campfire", Piece.PieceCategory.Misc, null, ("Stone", 5), ("Wood", 2));
            Box(pit, new Vector3(0f, 0.2f, 0f), new Vector3(1.6f, 0.4f, 1.6f));
            Fire(pit, "Wood", 10f, 1f, 600f);

            GameObject torch = BuildPiece(root, "piece_groundtorch", "Standing torch", Piece.PieceCategory.Misc, null, ("Wood", 2), ("Resin", 2));
            Box(torch, new Vector3(0f, 1f, 0f), new Vector3(0.3f, 2f, 0.3f));
            Fire(torch, "Resin", 4f, 1f, 1200f);

            GameObject shield = BuildPiece(root, "piece_shieldgenerator", "Shield generator", Piece.PieceCategory.Misc, null, ("Iron", 10), ("BoneFragments", 10));
            Box(shield, new Vector3(0f, 1.5f, 0f), new Vector3(1.5f, 3f, 1.5f));
            ShieldGenerator generator = shield.AddComponent<ShieldGenerator>();
            generator.m_name = shield.GetComponent<Piece>().m_name;
            generator.m_fuelItems = new[] { Item("BoneFragments") };
            generator.m_maxFuel = 10;
            generator.m_defaultFuel = 1f;
        }

        private static void Fire(GameObject go, string fuel, float maxFuel, float startFuel, float secPerFuel)
        {
            Fireplace fire = go.AddComponent<Fireplace>();
            fire.m_name = go.GetComponent<Piece>().m_name;
            fire.m_fuelItem = Item(fuel);
            fire.m_maxFuel = maxFuel;
            fire.m_startFuel = startFuel;
            fire.m_secPerFuel = secPerFuel;
        }

        // ----- cooking stations, the fermenter and the beehive ------------------------------------

        private static void BuildStations(Transform root)
        {
            GameObject oven = BuildPiece(root, "piece_oven", "Stone oven", Piece.PieceCategory.Crafting, null, ("Stone", 15), ("Iron", 2));
            Box(oven, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f));
            CookingStation ovenStation = Station(oven, "Wood", 10, 600f);
            Cook(ovenStation, "BreadDough", "Bread", 50f);

            GameObject foundry = BuildPiece(root, "piece_FrostFoundry", "Frost foundry", Piece.PieceCategory.Crafting, null, ("Stone", 20), ("Iron", 5));
            Box(foundry, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f));
            CookingStation foundryStation = Station(foundry, "FrozenFuel", 10, 600f);
            Cook(foundryStation, "FrostCastBlade", "BladeFrostforged", 60f);
            Cook(foundryStation, "FrostCastAxe", "AxeFrostforged", 60f);

            GameObject fermenter = BuildPiece(root, "fermenter", "Fermenter", Piece.PieceCategory.Crafting, null, ("FineWood", 30));
            Box(fermenter, new Vector3(0f, 0.75f, 0f), new Vector3(1.2f, 1.5f, 1.2f));
            Fermenter vat = fermenter.AddComponent<Fermenter>();
            vat.m_name = fermenter.GetComponent<Piece>().m_name;
            vat.m_outputPoint = Point(fermenter, "output", new Vector3(0f, 0.5f, 1.4f));
            vat.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBaseHealthMinor"), m_to = Item("MeadHealthMinor"), m_producedItems = 6 });
            vat.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBaseStaminaMinor"), m_to = Item("MeadStaminaMinor"), m_producedItems = 6 });

            GameObject hive = BuildPiece(root, "piece_beehive", "Beehive", Piece.PieceCategory.Misc, null, ("Wood", 10));
            Box(hive, new Vector3(0f, 0.6f, 0f), new Vector3(0.8f, 1.2f, 0.8f));
            Beehive beehive = Extractor<Beehive>(hive);
            beehive.m_name = hive.GetComponent<Piece>().m_name;
            beehive.m_honeyItem = Item("Honey");
        }

        private static CookingStation Station(GameObject go, string fuel, int maxFuel, float secPerFuel)
        {
            CookingStation station = go.AddComponent<CookingStation>();
            station.m_name = go.GetComponent<Piece>().m_name;
            station.m_useFuel = true;
            station.m_fuelItem = Item(fuel);
            station.m_maxFuel = maxFuel;
            station.m_secPerFuel = secPerFuel;
            station.m_slots = new[] { Point(go, "slot0", new Vector3(-0.4f, 1f, 0.6f)), Point(go, "slot1", new Vector3(0.4f, 1f, 0.6f)) };
            station.m_spawnPoint = Point(go, "spawnpoint", new Vector3(0f, 0.5f, 1.8f));
            return station;
        }

        private static void Cook(CookingStation station, string from, string to, float cookTime)
        {
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(from), m_to = Item(to), m_cookTime = cookTime });
        }

        // ----- trees, logs, stumps and a rock ---------------------------------------------------------

        private static void BuildTrees(Transform root)
        {
            GameObject beechLog = Log(root, "Beech_log", 8f, 100f, null, Stack("Wood", 10));
            GameObject pineHalf = Log(root, "Pine_log_half", 4f, 60f, null, Stack("Wood", 6));
            GameObject pineLog = Log(root, "Pine_log", 8f, 100f, pineHalf, Stack("Resin", 1));
            GameObject birchHalf = Log(root, "Birch_log_half", 4f, 60f, null, Stack("FineWood", 4), Stack("Wood", 2));
            GameObject birchLog = Log(root, "Birch_log", 8f, 100f, birchHalf);

            Tree(root, "Beech1", beechLog, Stump(root, "Beech_Stub"), Stack("BeechSeeds", 1));
            Tree(root, "Pine1", pineLog, Stump(root, "Pine_Stub"), Stack("PineCone", 1), Stack("Resin", 1));
            Tree(root, "Birch1", birchLog, Stump(root, "Birch_Stub"), Stack("BirchSeeds", 1));

            // A rock: not a tree, broken by a pickaxe of tier 2 or more.
            GameObject rock = WorldObject(root, "Rock_3", "static_solid");
            SphereCollider sphere = rock.AddComponent<SphereCollider>();
            sphere.center = new Vector3(0f, 0.8f, 0f);
            sphere.radius = 1.5f;
            Destructible stone = rock.AddComponent<Destructible>();
            stone.m_destructibleType = DestructibleType.Default;
            stone.m_health = 150f;
            stone.m_minToolTier = 2;
            stone.m_dropWhenDestroyed.Add(Stack("Stone", 6));
        }

        private static void Tree(Transform root, string name, GameObject log, GameObject stump, params ItemDrop.ItemData[] drops)
        {
            GameObject go = WorldObject(root, name, "Default");
            Capsule(go, new Vector3(0f, 5f, 0f), 0.4f, 10f, 1);
            TreeBase tree = go.AddComponent<TreeBase>();
            tree.m_health = 200f;
            tree.m_logPrefab = log;
            tree.m_stubPrefab = stump;
            tree.m_dropWhenDestroyed.AddRange(drops);
        }

        /// <summary>A log lying along its forward axis; a log with halves splits into one at each end.</summary>
        private static GameObject Log(Transform root, string name, float length, float health, GameObject half, params ItemDrop.ItemData[] drops)
        {
            GameObject go = WorldObject(root, name, "Default");
            Capsule(go, new Vector3(0f, 0.4f, 0f), 0.4f, length, 2);
            TreeLog log = go.AddComponent<TreeLog>();
            log.m_health = health;
            log.m_dropWhenDestroyed.AddRange(drops);
            if (half != null)
            {
                log.m_subLogPrefab = half;
                log.m_subLogPoints = new[] { Point(go, "half0", new Vector3(0f, 0f, -length * 0.25f)), Point(go, "half1", new Vector3(0f, 0f, length * 0.25f)) };
            }
            return go;
        }

        private static GameObject Stump(Transform root, string name)
        {
            GameObject go = WorldObject(root, name, "Default");
            Capsule(go, new Vector3(0f, 0.5f, 0f), 0.45f, 1f, 1);
            Destructible stump = go.AddComponent<Destructible>();
            stump.m_destructibleType = DestructibleType.Tree;
            stump.m_health = 80f;
            stump.m_dropWhenDestroyed.Add(Stack("Wood", 2));
            return go;
        }

        // ----- plantings (the Cultivator's table) and what they grow into ---------------------------

        private static void BuildCrops(Transform root)
        {
            Sapling(root, "sapling_beech", "Beech sapling", "BeechSeeds", ZNetScene.instance.GetPrefab("Beech1"), 2f, false);
            Sapling(root, "sapling_pine", "Pine sapling", "PineCone", ZNetScene.instance.GetPrefab("Pine1"), 2f, false);
            Sapling(root, "sapling_birch", "Birch sapling", "BirchSeeds", ZNetScene.instance.GetPrefab("Birch1"), 2f, false);

            // From seeds the crop itself; from the raw produce a crop that yields seeds.
            Sapling(root, "sapling_carrot", "Carrot", "CarrotSeeds", Crop(root, "Pickable_Carrot", "Carrot", 1), 0.5f, true);
            Sapling(root, "sapling_seedcarrot", "Seed carrot", "Carrot", Crop(root, "Pickable_SeedCarrot", "CarrotSeeds", 3), 0.5f, true);
            Sapling(root, "sapling_turnip", "Turnip", "TurnipSeeds", Crop(root, "Pickable_Turnip", "Turnip", 1), 0.5f, true);
            Sapling(root, "sapling_seedturnip", "Seed turnip", "Turnip", Crop(root, "Pickable_SeedTurnip", "TurnipSeeds", 3), 0.5f, true);
            Sapling(root, "sapling_onion", "Onion", "OnionSeeds", Crop(root, "Pickable_Onion", "Onion", 1), 0.5f, true);
            Sapling(root, "sapling_barley", "Barley", "Barley", Crop(root, "Pickable_Barley", "Barley", 2), 0.5f, true);
            Sapling(root, "sapling_flax", "Flax", "Flax", Crop(root, "Pickable_Flax", "Flax", 2), 0.5f, true);
        }

        /// <summary>
        /// A planting: a Piece whose first requirement is what plants it, and a Plant growing into
        /// the grown prefab. Saplings have no collider, so they never block a planting check.
        /// Every plant grows in the Meadows, the stand-in world's one biome.
        /// </summary>
        private static void Sapling(Transform root, string name, string english, string plantedFrom, GameObject grown, float growRadius, bool crop)
        {
            GameObject go = WorldObject(root, name, "piece_nonsolid");
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_" + name;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Item(plantedFrom), m_amount = 1, m_recover = false } };
            // Trees take open ground only; crops take the cultivated ground.
            piece.m_vegetationGroundOnly = !crop;
            ItemPrefabs.Word(piece.m_name, english);
            Plant plant = go.AddComponent<Plant>();
            plant.m_name = piece.m_name;
            plant.m_grownPrefabs = new[] { grown };
            plant.m_growRadius = growRadius;
            plant.m_needCultivatedGround = crop;
            plant.m_biome = Heightmap.Biome.Meadows;
            // These grow times, 240 to 300 s for crops and 480 to 600 s for trees, are much
            // shorter than the grow times of the game's own plants.
            plant.m_growTime = crop ? 240f : 480f;
            plant.m_growTimeMax = crop ? 300f : 600f;
            Table("Cultivator").m_pieces.Add(go);
        }

        /// <summary>A ripe crop: picked, it drops its item and is gone.</summary>
        private static GameObject Crop(Transform root, string name, string item, int amount)
        {
            GameObject go = WorldObject(root, name, "piece_nonsolid");
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = ObjectDB.instance.GetItemPrefab(item);
            pickable.m_amount = amount;
            return go;
        }

        // ----- helpers ---------------------------------------------------------------------------------

        /// <summary>A piece the Hammer builds: ZNetView, Piece (with its cost), WearNTear, on the piece layer.</summary>
        private static GameObject BuildPiece(Transform root, string name, string english, Piece.PieceCategory category, CraftingStation station, params (string Item, int Amount)[] cost)
        {
            // Builds each piece with a collider but no mesh, renderers or effects, unlike the
            // game's pieces.
            GameObject go = WorldObject(root, name, "piece");
            Piece piece = go.AddComponent<Piece>();
            // The game's token for the piece: "$piece_" and the prefab name without its "piece_", in lower case.
            piece.m_name = "$piece_" + (name.StartsWith("piece_") ? name.Substring(6) : name).ToLowerInvariant();
            piece.m_category = category;
            piece.m_craftingStation = station;
            var resources = new List<Piece.Requirement>();
            foreach ((string item, int amount) in cost)
            {
                resources.Add(new Piece.Requirement { m_resItem = Item(item), m_amount = amount, m_recover = true });
            }
            piece.m_resources = resources.ToArray();
            // Adds a WearNTear with its default values, so every piece has the same health and
            // material; the game sets these for each piece.
            go.AddComponent<WearNTear>();
            ItemPrefabs.Word(piece.m_name, english);
            Table("Hammer").m_pieces.Add(go);
            return go;
        }

        /// <summary>A registered prefab under the inactive root, with its ZNetView first so it wakes first.</summary>
        private static GameObject WorldObject(Transform root, string name, string layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<ZNetView>();
            ItemPrefabs.Register(go);
            return go;
        }

        private static void Box(GameObject go, Vector3 center, Vector3 size)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        private static void Capsule(GameObject go, Vector3 center, float radius, float height, int direction)
        {
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = center;
            capsule.radius = radius;
            capsule.height = height;
            capsule.direction = direction;
        }

        /// <summary>Adds the sap extractor or beehive, whose items come out at a spawn point a metre in front.</summary>
        private static T Extractor<T>(GameObject go) where T : LevelExtractor
        {
            T extractor = go.AddComponent<T>();
            extractor.m_spawnPoint = Point(go, "spawnpoint", new Vector3(0f, 0.5f, 1f));
            return extractor;
        }

        private static Transform Point(GameObject go, string name, Vector3 localPosition)
        {
            var point = new GameObject(name);
            point.transform.SetParent(go.transform, false);
            point.transform.localPosition = localPosition;
            return point.transform;
        }

        private static ItemDrop Item(string name)
        {
            return ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
        }

        private static ItemDrop.ItemData Stack(string name, int amount)
        {
            return ItemPrefabs.Stack(name, amount);
        }

        private static PieceTable Table(string tool)
        {
            return Item(tool).m_itemData.m_shared.m_buildPieces;
        }
    }
}
