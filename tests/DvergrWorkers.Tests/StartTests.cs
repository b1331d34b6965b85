/*
 * Starts the host with the default config and checks what loading the plugin produces. Every
 * role's bed and the two worker chests must appear in the hammer's build list with localized
 * names. Each role and variant must have a worker prefab carrying the role's brain type and no
 * CharacterDrop. The vanilla prefabs named in Variants, the bed and piece_chest must stay
 * unchanged, and MonsterAI.UpdateAI must carry a Harmony prefix owned by the plugin.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Logistics;
using DvergrWorkers.Prefabs;
using HarmonyLib;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingRegistersPiecesAndWorkersPatchesTheGameAndLeavesVanillaPrefabsAlone()
        {
            Host.Start();

            List<GameObject> hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            var registered = WorkerRoles.All.Select(r => r.BedPrefab).Concat(new[] { "DW_InputChest", "DW_OutputChest" }).ToList();
            // One bed per role plus the two chests makes 14 entries, so 12 roles are registered.
            Assert.Equal(14, registered.Count);
            foreach (string name in registered)
            {
                Piece piece = hammer.Single(p => p.name == name).GetComponent<Piece>();
                // The localized name must match the English table entry keyed by m_name without
                // its first character, the "$" of the token.
                Assert.Equal(English[piece.m_name.Substring(1)], Localization.instance.Localize(piece.m_name));
            }

            foreach (WorkerRole role in WorkerRoles.All)
            {
                for (int variant = 0; variant < WorkerPrefabs.Variants.Length; variant++)
                {
                    GameObject worker = ZNetScene.instance.GetPrefab(role.WorkerPrefabFor(variant));
                    Assert.NotNull(worker.GetComponent(role.BrainType));
                    Assert.Null(worker.GetComponent<CharacterDrop>());
                }
            }
            // 60 prefabs carry a WorkerBrain: one for each role and variant, and no other prefab
            // has one.
            Assert.Equal(60, ZNetScene.instance.m_prefabs.Count(p => p.GetComponent<WorkerBrain>() != null));

            foreach (var (vanilla, _) in WorkerPrefabs.Variants)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(vanilla);
                Assert.Null(prefab.GetComponent<WorkerBrain>());
                Assert.NotNull(prefab.GetComponent<CharacterDrop>());
            }
            Assert.NotNull(ZNetScene.instance.GetPrefab("bed").GetComponent<Bed>());
            Assert.Null(ZNetScene.instance.GetPrefab("bed").GetComponent<Beds.WorkerBed>());
            Assert.Null(ZNetScene.instance.GetPrefab("piece_chest").GetComponent<WorkerChest>());

            // Confirms the plugin's Harmony instance, by its GUID, patched the monster AI update
            // with a prefix.
            HarmonyLib.Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(MonsterAI), "UpdateAI"));
            Assert.Contains(patches.Prefixes, p => p.owner == DvergrWorkersPlugin.PluginGUID);
        }
    }
}
