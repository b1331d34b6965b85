// Stand-in for the game's item prefabs: every item the plug-in, the issues and the other prefabs name, in ObjectDB and ZNetScene, with English names.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace StandInHost
{
    public static class ItemPrefabs
    {
        /// <summary>Built first: the items, and the Hammer's and the Cultivator's (still empty) piece tables.</summary>
        public static void Build(Transform root)
        {
            // Wood and what trees give.
            Material(root, "Wood", "$item_wood", "Wood", 50);
            Material(root, "FineWood", "$item_finewood", "Fine wood", 50);
            Material(root, "RoundLog", "$item_corewood", "Core wood", 50);
            Material(root, "Resin", "$item_resin", "Resin", 50);
            Material(root, "Feathers", "$item_feathers", "Feathers", 50);
            Material(root, "BeechSeeds", "$item_beechseeds", "Beech seeds", 100);
            Material(root, "PineCone", "$item_pinecone", "Pine cone", 100);
            Material(root, "BirchSeeds", "$item_birchseeds", "Birch seeds", 100);
            Material(root, "Stone", "$item_stone", "Stone", 50);

            // Ores, fuels and what the machines make.
            Material(root, "Coal", "$item_coal", "Coal", 50);
            Material(root, "CopperOre", "$item_copperore", "Copper ore", 30);
            Material(root, "TinOre", "$item_tinore", "Tin ore", 30);
            Material(root, "IronScrap", "$item_ironscrap", "Scrap iron", 30);
            Material(root, "BlackMetalScrap", "$item_blackmetalscrap", "Black metal scrap", 30);
            Material(root, "Copper", "$item_copper", "Copper", 30);
            Material(root, "Tin", "$item_tin", "Tin", 30);
            Material(root, "Iron", "$item_iron", "Iron", 30);
            Material(root, "BlackMetal", "$item_blackmetal", "Black metal", 30);
            Material(root, "BarleyFlour", "$item_barleyflour", "Barley flour", 50);
            Material(root, "LinenThread", "$item_linenthread", "Linen thread", 50);
            Material(root, "Sap", "$item_sap", "Sap", 50);
            Material(root, "SoftTissue", "$item_softtissue", "Soft tissue", 50);
            Material(root, "Eitr", "$item_eitr", "Refined eitr", 50);
            Material(root, "FreezeGland", "$item_freezegland", "Freeze gland", 50);
            Material(root, "FrozenFuel", "$item_frozenfuel", "Frozen fuel", 50);
            Material(root, "GreydwarfEye", "$item_greydwarfeye", "Greydwarf eye", 50);
            Material(root, "Guck", "$item_guck", "Guck", 50);
            Material(root, "BoneFragments", "$item_bonefragments", "Bone fragments", 50);
            Material(root, "CharredBone", "$item_charredbone", "Charred bone", 50);

            // The frost foundry's casts (one a stack, so each keeps its crafter) and the gear cast in them.
            Material(root, "FrostCastBlade", "$item_frostcast_blade", "Frost cast (blade)", 1);
            Material(root, "FrostCastAxe", "$item_frostcast_axe", "Frost cast (axe)", 1);
            ItemDrop blade = Item(root, "BladeFrostforged", "$item_blade_frostforged", "Frostforged blade", ItemType.OneHandedWeapon, 1);
            blade.m_itemData.m_shared.m_useDurability = true;
            blade.m_itemData.m_shared.m_damages.m_slash = 70f;
            ItemDrop frostAxe = Item(root, "AxeFrostforged", "$item_axe_frostforged", "Frostforged axe", ItemType.OneHandedWeapon, 1);
            frostAxe.m_itemData.m_shared.m_useDurability = true;
            frostAxe.m_itemData.m_shared.m_toolTier = 3;
            frostAxe.m_itemData.m_shared.m_damages.m_slash = 40f;
            frostAxe.m_itemData.m_shared.m_damages.m_chop = 80f;

            // Crops and their seeds (barley and flax are planted from themselves).
            Material(root, "Carrot", "$item_carrot", "Carrot", 50, ItemType.Consumable);
            Material(root, "CarrotSeeds", "$item_carrotseeds", "Carrot seeds", 100);
            Material(root, "Turnip", "$item_turnip", "Turnip", 50, ItemType.Consumable);
            Material(root, "TurnipSeeds", "$item_turnipseeds", "Turnip seeds", 100);
            Material(root, "Onion", "$item_onion", "Onion", 50, ItemType.Consumable);
            Material(root, "OnionSeeds", "$item_onionseeds", "Onion seeds", 100);
            Material(root, "Barley", "$item_barley", "Barley", 50);
            Material(root, "Flax", "$item_flax", "Flax", 50);

            // The oven's dough and bread, the fermenter's bases and meads, the hive's honey.
            Material(root, "BreadDough", "$item_breaddough", "Bread dough", 10, ItemType.Consumable);
            Material(root, "Bread", "$item_bread", "Bread", 10, ItemType.Consumable);
            Material(root, "MeadBaseHealthMinor", "$item_meadbasehealthminor", "Mead base: Minor healing", 10);
            Material(root, "MeadHealthMinor", "$item_mead_hp_minor", "Minor healing mead", 10, ItemType.Consumable);
            Material(root, "MeadBaseStaminaMinor", "$item_meadbasestaminaminor", "Mead base: Minor stamina", 10);
            Material(root, "MeadStaminaMinor", "$item_mead_stamina_minor", "Minor stamina mead", 10, ItemType.Consumable);
            Material(root, "Honey", "$item_honey", "Honey", 50, ItemType.Consumable);

            // Tools and weapons.
            ItemDrop axe = Item(root, "AxeIron", "$item_axe_iron", "Iron axe", ItemType.OneHandedWeapon, 1);
            axe.m_itemData.m_shared.m_toolTier = 2;
            axe.m_itemData.m_shared.m_useDurability = true;
            axe.m_itemData.m_shared.m_maxDurability = 200f;
            axe.m_itemData.m_durability = 200f;
            axe.m_itemData.m_shared.m_damages.m_slash = 30f;
            axe.m_itemData.m_shared.m_damages.m_chop = 60f;

            ItemDrop hammer = Item(root, "Hammer", "$item_hammer", "Hammer", ItemType.Tool, 1);
            hammer.m_itemData.m_shared.m_useDurability = true;
            hammer.m_itemData.m_shared.m_buildPieces = Table(root, "_HammerPieceTable");

            ItemDrop cultivator = Item(root, "Cultivator", "$item_cultivator", "Cultivator", ItemType.Tool, 1);
            cultivator.m_itemData.m_shared.m_useDurability = true;
            cultivator.m_itemData.m_shared.m_buildPieces = Table(root, "_CultivatorPieceTable");

            Item(root, "Lantern", "$item_lantern", "Lantern", ItemType.Utility, 1);

            ItemDrop arbalest = Item(root, "DvergerArbalest", "$item_crossbow_arbalest", "Dvergr arbalest", ItemType.Bow, 1);
            arbalest.m_itemData.m_shared.m_damages.m_pierce = 60f;
        }

        /// <summary>A stack of that many of the item prefab, as drop tables hold them.</summary>
        public static ItemDrop.ItemData Stack(string prefabName, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            return item;
        }

        /// <summary>Puts the prefab into ZNetScene's registry.</summary>
        public static void Register(GameObject prefab)
        {
            ZNetScene.instance.m_prefabs.Add(prefab);
            ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>The English for a $token (given with or without its $).</summary>
        public static void Word(string token, string text)
        {
            Localization.instance?.AddWord(token.TrimStart('$'), text);
        }

        private static ItemDrop Material(Transform root, string prefabName, string sharedName, string english, int maxStack, ItemType type = ItemType.Material)
        {
            return Item(root, prefabName, sharedName, english, type, maxStack);
        }

        private static ItemDrop Item(Transform root, string prefabName, string sharedName, string english, ItemType type, int maxStack)
        {
            var go = new GameObject(prefabName);
            // Under the inactive root first, so nothing added below wakes.
            go.transform.SetParent(root, false);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<ZNetView>();
            // Gives the item only a ZNetView and a box collider, with no Rigidbody and no model,
            // so a dropped item here neither falls nor rolls; the game's dropped items do both
            // under physics.
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.15f, 0f);
            box.size = new Vector3(0.4f, 0.3f, 0.4f);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            // Builds the shared data from only a name, an item type and a stack size, so every
            // other field keeps its default value; the game's own item prefabs also set icons,
            // weights and the rest of their stats.
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = sharedName,
                m_itemType = type,
                m_maxStackSize = maxStack,
            };
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            Register(go);
            Word(sharedName, english);
            return drop;
        }

        private static PieceTable Table(Transform root, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            return go.AddComponent<PieceTable>();
        }
    }
}
