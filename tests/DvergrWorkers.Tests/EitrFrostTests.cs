/*
 * Checks the eitr and frost roles end to end. In the first test the refinery's only input, sap, is
 * never placed in a chest, so any eitr in the output must have been tapped from the extractor. In
 * the second test a crafted cast goes through a foundry, and the crafter name and ID on the
 * finished gear must match the cast's.
 */
using System.Linq;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class EitrFrostTests
    {
        [Fact]
        public void SapTappedFromAnExtractorEndsAsEitrInTheOutputChest()
        {
            Host host = Host.Start(new[] { ("Eitr", "TaskInterval", "5") });
            host.SetTime(8);
            host.Place("DW_EitrBed", 10, 10);
            GameObject input = host.Place("DW_InputChest", 13, 10);
            GameObject output = host.Place("DW_OutputChest", 13, 13);
            Smelter refinery = host.Place("eitrrefinery", 18, 10).GetComponent<Smelter>();
            SapCollector extractor = host.Place("piece_sapcollector", 8, 18).GetComponent<SapCollector>();
            // Five fuel units go into the input chest, and the final check requires some of them
            // to have been used.
            host.Put(refinery.m_fuelItem.name, 5, 13, 10);
            Smelter.ItemConversion recipe = refinery.m_conversion.Single();
            // The test only makes sense if the extractor yields exactly what the refinery
            // consumes.
            Assert.Same(extractor.m_spawnItem, recipe.m_from);

            // The extractor holds its first sap after m_secPerUnit; then it is tapped, refined and delivered.
            host.Run(extractor.m_secPerUnit + refinery.m_secPerProduct + 40f);

            // No sap was ever in a chest: the eitr came from the extractor.
            Assert.Equal(0, Count(input, recipe.m_from));
            Assert.True(Count(output, recipe.m_to) > 0);
            // A fuel count below 5 shows the worker fed the refinery from the input chest.
            Assert.True(Count(input, refinery.m_fuelItem) < 5);
        }

        [Fact]
        public void ACastInTheInputChestEndsAsGearNamedAfterItsCrafterInTheOutputChest()
        {
            Host host = Host.Start(new[] { ("Frost", "TaskInterval", "5") });
            host.SetTime(8);
            host.Place("DW_FrostBed", 10, 10);
            GameObject input = host.Place("DW_InputChest", 13, 10);
            GameObject output = host.Place("DW_OutputChest", 13, 13);
            host.Place("piece_FrostKiln", 18, 6);
            CookingStation foundry = host.Place("piece_FrostFoundry", 18, 14).GetComponent<CookingStation>();
            CookingStation.ItemConversion recipe = foundry.m_conversion.First();
            host.Put(foundry.m_fuelItem.name, 2, 13, 10);
            host.Put(recipe.m_from.name, 1, 13, 10);
            // The cast's crafter fields are captured before the run, because the cast leaves the
            // chest when it is used.
            ItemDrop.ItemData cast = Chest(input).GetAllItems().Single(i => i.m_shared.m_name == recipe.m_from.m_itemData.m_shared.m_name);
            Assert.False(string.IsNullOrEmpty(cast.m_crafterName));

            host.Run(recipe.m_cookTime + 40f);

            // Both fuel units and the cast must be gone, so the input chest ends empty.
            Assert.Empty(Chest(input).GetAllItems());
            ItemDrop.ItemData gear = Chest(output).GetAllItems().Single(i => i.m_shared.m_name == recipe.m_to.m_itemData.m_shared.m_name);
            Assert.Equal(cast.m_crafterName, gear.m_crafterName);
            Assert.Equal(cast.m_crafterID, gear.m_crafterID);
        }
    }
}
