// Stand-in for Jotunn's managers: cloned prefabs, pieces put into their piece tables, and translations.
using System;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's own prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private GameObject _holder;

        /// <summary>The game raises this (here, the host) once its prefabs are made.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab : ObjectDB.instance?.GetItemPrefab(name);
        }

        /// <summary>
        /// Copies the whole hierarchy under an inactive holder, so neither the clone nor what is
        /// added to it wakes; its instances wake when they are spawned.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (baseObject == null)
            {
                return null;
            }
            if (_holder == null)
            {
                _holder = new GameObject("JotunnClonedPrefabs");
                _holder.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, _holder.transform);
            clone.name = name;
            return clone;
        }

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        public bool AddPrefab(GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            ZNetScene scene = ZNetScene.instance;
            if (scene.m_namedPrefabs.ContainsKey(hash))
            {
                return false;
            }
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>
        /// Puts the piece into the piece table of the tool named by its config ("Hammer") and makes
        /// it spawnable.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject tool = ObjectDB.instance.GetItemPrefab(customPiece.PieceTable);
            PieceTable table = tool != null ? tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                return false;
            }
            if (!table.m_pieces.Contains(customPiece.PiecePrefab))
            {
                table.m_pieces.Add(customPiece.PiecePrefab);
            }
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }
}
