// Stand-in for the host program (the game with BepInEx): boots the world, loads the plug-in, lets the local player act, runs frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace StandInHost
{
    public sealed partial class Host
    {
        /// <summary>Game seconds a frame lasts.</summary>
        public const float FrameTime = 0.05f;

        public const string PluginAssembly = "DvergrWorkers";

        public static Host Current { get; private set; }

        public Player Player { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }
        public string ConfigDirectory { get; }

        private Host(string configDirectory)
        {
            ConfigDirectory = configDirectory;
        }

        /// <summary>
        /// Boots a fresh world: the game's singletons and ground, then the plug-in (after its cfg
        /// file is written with the given settings), then the game's prefabs and the event that
        /// says they exist, then the local player.
        /// </summary>
        public static Host Start(IEnumerable<(string Section, string Key, string Value)> config = null, string configDirectory = null, int seed = 1)
        {
            Engine.Reset();
            UnityEngine.Random.InitState(seed);
            configDirectory ??= Path.Combine(Path.GetTempPath(), "dw-host-" + Guid.NewGuid().ToString("N"));
            var host = new Host(configDirectory);
            Current = host;

            BootWorld();
            host.Plugin = LoadPlugin(configDirectory, config);

            var prefabs = new GameObject("_GamePrefabs");
            prefabs.SetActive(false);
            ItemPrefabs.Build(prefabs.transform);
            CharacterPrefabs.Build(prefabs.transform);
            PiecePrefabs.Build(prefabs.transform);
            PrefabManager.RaiseVanillaPrefabsAvailable();

            host.Player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            Engine.Frame(FrameTime);
            return host;
        }

        private static void BootWorld()
        {
            new ZDOMan();
            new Localization();
            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("_EnvMan").AddComponent<EnvMan>();
            new GameObject("_Pathfinding").AddComponent<Pathfinding>();
            new GameObject("_MaterialMan").AddComponent<MaterialMan>();
            new GameObject("_MessageHud").AddComponent<MessageHud>();
            new GameObject("_Hud").AddComponent<Hud>();
            new GameObject("_EnemyHud").AddComponent<EnemyHud>();

            var camera = new GameObject("_MainCamera");
            camera.AddComponent<Camera>().tag = "MainCamera";
            camera.AddComponent<FollowCamera>();

            var ground = new GameObject("_Terrain");
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.AddComponent<TerrainCollider>().heightAt = (x, z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
            ground.AddComponent<Heightmap>();
        }

        /// <summary>
        /// As BepInEx's chainloader: writes nothing but the given settings into the plug-in's cfg,
        /// then adds each BepInPlugin class of the plug-in's assembly to a manager object, which
        /// runs its Awake.
        /// </summary>
        private static BaseUnityPlugin LoadPlugin(string configDirectory, IEnumerable<(string Section, string Key, string Value)> config)
        {
            Paths.ConfigPath = configDirectory;
            Assembly assembly = Assembly.Load(PluginAssembly);
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var info = type.GetCustomAttribute<BepInPlugin>();
            Directory.CreateDirectory(configDirectory);
            string cfg = Path.Combine(configDirectory, info.GUID + ".cfg");
            var text = new StringBuilder();
            foreach (var section in (config ?? Enumerable.Empty<(string, string, string)>()).GroupBy(c => c.Item1))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var (_, key, value) in section)
                {
                    text.AppendLine(key + " = " + value);
                }
            }
            File.WriteAllText(cfg, text.ToString());
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }

        public void Run(float seconds)
        {
            for (float t = 0f; t < seconds - FrameTime * 0.5f; t += FrameTime)
            {
                Engine.Frame(FrameTime);
            }
        }

        public static Vector3 Ground(float x, float z) => new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

        public void MovePlayer(float x, float z) => Player.transform.position = Ground(x, z);

        public void SetTime(float hour) => EnvMan.instance.SetTimeOfDay(hour);

        /// <summary>
        /// The local player builds a piece there (its creator is the player), or the world spawns
        /// anything else.
        /// </summary>
        public GameObject Place(string prefabName, float x, float z, float yaw = 0f)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName) ?? throw new ArgumentException("No prefab named " + prefabName);
            GameObject go = UnityEngine.Object.Instantiate(prefab, Ground(x, z), Quaternion.Euler(0f, yaw, 0f));
            Piece piece = go.GetComponent<Piece>();
            if (piece != null && IsBuildable(prefab))
            {
                piece.SetCreator(Player.GetPlayerID());
            }
            return go;
        }

        private static bool IsBuildable(GameObject prefab) =>
            ObjectDB.instance.m_items
                .Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                .Any(t => t != null && t.m_pieces.Contains(prefab));

        /// <summary>Puts items into the container nearest the point; returns how many fitted.</summary>
        public int Put(string itemName, int count, float x, float z)
        {
            Container container = Nearest<Container>(x, z) ?? throw new InvalidOperationException("No container near " + x + " " + z);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName) ?? throw new ArgumentException("No item named " + itemName);
            Inventory inventory = container.GetInventory();
            int before = inventory.CountItems(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            var held = new HashSet<ItemDrop.ItemData>(inventory.GetAllItems());
            inventory.AddItem(prefab, count);
            // A frost cast (what the frost foundry takes) is crafted: the local player is its crafter.
            CookingStation foundry = ZNetScene.instance.GetPrefab("piece_FrostFoundry")?.GetComponent<CookingStation>();
            if (foundry != null && foundry.m_conversion.Any(c => c.m_from != null && c.m_from.gameObject == prefab))
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => !held.Contains(i)))
                {
                    item.m_crafterID = Player.GetPlayerID();
                    item.m_crafterName = Player.GetPlayerName();
                }
                container.Save();
            }
            return inventory.CountItems(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) - before;
        }

        public ItemDrop Drop(string itemName, int count, float x, float z)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName) ?? throw new ArgumentException("No item named " + itemName);
            return ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone(), count, Ground(x, z), Quaternion.identity);
        }

        /// <summary>As the hammer's remove: destroys the piece or object nearest the point.</summary>
        public string Remove(float x, float z)
        {
            ZNetView view = Nearest<ZNetView>(x, z, v => v.GetComponent<Player>() == null);
            if (view == null)
            {
                return null;
            }
            string name = view.gameObject.name;
            ZNetScene.instance.Destroy(view.gameObject);
            return name;
        }

        /// <summary>
        /// Hits the piece or character nearest the point, from the character nearest the attacker
        /// point if one is given.
        /// </summary>
        public string Damage(float x, float z, float amount, Vector3? attackerAt = null)
        {
            Component target = Nearest<Component>(x, z, c => c is Character || c is WearNTear || c is IDestructible);
            if (target == null)
            {
                return null;
            }
            var hit = new HitData { m_point = target.transform.position, m_dir = Vector3.down };
            hit.m_damage.m_blunt = amount;
            if (attackerAt.HasValue)
            {
                Character attacker = Nearest<Character>(attackerAt.Value.x, attackerAt.Value.z, c => c.gameObject != target.gameObject);
                if (attacker != null)
                {
                    hit.SetAttacker(attacker);
                    hit.m_dir = (target.transform.position - attacker.transform.position).normalized;
                }
            }
            switch (target)
            {
                case Character character: character.Damage(hit); break;
                case WearNTear piece: piece.Damage(hit); break;
                default: ((IDestructible)target).Damage(hit); break;
            }
            return target.gameObject.name;
        }

        /// <summary>The local player uses (alt-uses) the interactable nearest the point.</summary>
        public string Use(float x, float z, bool alt)
        {
            Component target = Nearest<Component>(x, z, c => c is Interactable && c.gameObject != Player.gameObject);
            if (target == null)
            {
                return null;
            }
            ((Interactable)target).Interact(Player, false, alt);
            return target.gameObject.name;
        }

        /// <summary>The hover text of the hoverable (or character) nearest the point, as the hud shows it.</summary>
        public string Hover(float x, float z)
        {
            Component target = Nearest<Component>(x, z, c => (c is Hoverable || c is Character) && c.gameObject != Player.gameObject);
            return target switch
            {
                null => null,
                Hoverable hoverable => hoverable.GetHoverText(),
                Character character => character.GetHoverText(),
                _ => null,
            };
        }

        /// <summary>The live component of that kind nearest the point on the ground (horizontal distance).</summary>
        public static T Nearest<T>(float x, float z, Func<T, bool> filter = null) where T : Component
        {
            var point = new Vector3(x, 0f, z);
            return UnityEngine.Object.FindObjectsOfType<T>()
                .Where(c => c != null && c.gameObject.activeInHierarchy && (filter == null || filter(c)))
                .OrderBy(c => Utils.DistanceXZ(c.transform.position, point))
                .FirstOrDefault();
        }

        /// <summary>Rich-text tags removed, as a reader sees the text.</summary>
        public static string Plain(string text) => text == null ? null : Regex.Replace(text, "<[^>]+>", "");
    }
}
