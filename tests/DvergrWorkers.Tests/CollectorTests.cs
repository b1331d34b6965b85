using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class CollectorTests
    {
        [Fact]
        public void AMeadBaseInTheInputChestEndsAsMeadInTheOutputChest()
        {
            Host host = Host.Start(new[] { ("Mead", "TaskInterval", "5") });
            host.SetTime(8);
            host.Place("DW_MeadBed", 10, 10);
            GameObject input = host.Place("DW_InputChest", 13, 10);
            GameObject output = host.Place("DW_OutputChest", 13, 7);
            Fermenter fermenter = host.Place("fermenter", 16, 14).GetComponent<Fermenter>();
            host.Place("wood_roof", 16, 14);
            // A quicker brew than the prefab's, so the test stays short.
            fermenter.m_fermentationDuration = 30f;
            Fermenter.ItemConversion brew = fermenter.m_conversion[0];
            host.Put(brew.m_from.gameObject.name, 1, 13, 10);

            host.Run(90);

            // The base must have left the input chest, the output must hold exactly one batch of
            // m_producedItems, and the fermenter must have been emptied.
            Assert.Equal(0, Count(input, brew.m_from));
            Assert.Equal(brew.m_producedItems, Count(output, brew.m_to));
            Assert.Equal(0, fermenter.GetContent());
        }

        [Fact]
        public void AHivesHoneyEndsInTheOutputChest()
        {
            Host host = Host.Start(new[] { ("Beekeeper", "TaskInterval", "5") });
            host.SetTime(8);
            host.Place("DW_BeekeeperBed", 10, 10);
            GameObject output = host.Place("DW_OutputChest", 13, 10);
            Beehive hive = host.Place("piece_beehive", 16, 14).GetComponent<Beehive>();
            // A full hive, as it would be after m_maxHoney * m_secPerUnit game seconds.
            hive.m_nview.GetZDO().Set(ZDOVars.s_level, hive.m_maxHoney);

            host.Run(40);

            // Success means every unit reached the output chest and the hive reads empty
            // afterwards.
            Assert.Equal(hive.m_maxHoney, Count(output, hive.m_honeyItem));
            Assert.Equal(0, hive.GetHoneyLevel());
        }
    }
}
