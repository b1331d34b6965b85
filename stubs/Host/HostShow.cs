// Stand-in for what a player sees of the host's world: the `show` listing of workers, chests, machines, plants, pieces and the way-finder's cue, and the camera that follows the player.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace StandInHost
{
    public sealed partial class Host
    {
        /// <summary>Every worker, container, machine, fire, plant and piece with its state, the way-finder's marker, trail and glow while shown, and counts of what lies about.</summary>
        public string Show()
        {
            var text = new StringBuilder();
            text.AppendLine($"  world at {Time.time:0.0}s, {(EnvMan.IsNight() ? "night" : "day")}, player at {At(Player.transform.position)}");
            foreach (Character character in Live<Character>().Where(c => c.gameObject.name.StartsWith("DW_")))
            {
                string status = Plain(character.GetHoverText())?.Replace("\n", " / ");
                text.AppendLine($"  worker {Utils.GetPrefabName(character.gameObject)} at {At(character.transform.position)}: {status}; health {character.GetHealth():0}; carries {Items((character as Humanoid)?.GetInventory())}");
            }
            foreach (Container container in Live<Container>())
            {
                text.AppendLine($"  chest {Name(container)} at {At(container.transform.position)}: {Items(container.GetInventory())}");
            }
            foreach (Smelter smelter in Live<Smelter>())
            {
                text.AppendLine($"  machine {Name(smelter)} at {At(smelter.transform.position)}: fuel {smelter.GetFuel():0.#}, queue {smelter.GetQueueSize()}, processed {smelter.GetProcessedQueueSize()}");
            }
            foreach (CookingStation station in Live<CookingStation>())
            {
                text.AppendLine($"  station {Name(station)} at {At(station.transform.position)}: fuel {station.GetFuel():0.#}, free slot {station.GetFreeSlot()}, done {station.HaveDoneItem()}");
            }
            foreach (Fireplace fire in Live<Fireplace>())
            {
                text.AppendLine($"  fire {Name(fire)} at {At(fire.transform.position)}: fuel {fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel):0.##} of {fire.m_maxFuel}");
            }
            foreach (ShieldGenerator shield in Live<ShieldGenerator>())
            {
                text.AppendLine($"  shield {Name(shield)} at {At(shield.transform.position)}: fuel {shield.GetFuel():0.##} of {shield.m_maxFuel}");
            }
            foreach (SapCollector sap in Live<SapCollector>())
            {
                text.AppendLine($"  sap extractor at {At(sap.transform.position)}: level {sap.GetLevel()}");
            }
            foreach (Fermenter fermenter in Live<Fermenter>())
            {
                text.AppendLine($"  fermenter at {At(fermenter.transform.position)}: content {fermenter.GetContent()}, fermenting {fermenter.GetFermentationTime():0}s");
            }
            foreach (Beehive hive in Live<Beehive>())
            {
                text.AppendLine($"  beehive at {At(hive.transform.position)}: honey {hive.GetHoneyLevel()}");
            }
            foreach (Plant plant in Live<Plant>())
            {
                text.AppendLine($"  plant {Name(plant)} at {At(plant.transform.position)}: {plant.GetGrowthText()}");
            }
            foreach (Pickable pickable in Live<Pickable>())
            {
                text.AppendLine($"  crop {Name(pickable)} at {At(pickable.transform.position)}: {(pickable.m_picked ? "picked" : "ripe")}");
            }
            foreach (WearNTear piece in Live<WearNTear>().Where(p => p.GetComponent<Container>() == null))
            {
                text.AppendLine($"  piece {Name(piece)} at {At(piece.transform.position)}: health {piece.GetHealthPercentage() * 100f:0}%");
            }
            int stumps = Live<Destructible>().Count(d => d.m_destructibleType == DestructibleType.Tree);
            var loose = Live<ItemDrop>().Where(d => !d.IsPiece()).GroupBy(d => d.m_itemData.m_shared.m_name)
                .Select(g => $"{g.Sum(d => d.m_itemData.m_stack)} {Localization.instance.Localize(g.Key)}");
            GameObject marker = GameObject.Find("DW_FinderMarker"), trail = GameObject.Find("DW_FinderTrail");
            var glows = MaterialMan.instance.m_values.Where(v => v.Key != null && v.Value.ContainsKey(Shader.PropertyToID("_EmissionColor")))
                .Select(v => $"{Utils.GetPrefabName(v.Key)} green {v.Value[Shader.PropertyToID("_EmissionColor")].g:0.00}");
            if (marker != null || trail != null || glows.Any())
            {
                string mark = marker == null ? "hidden" : $"\"{Plain(marker.GetComponentInChildren<TMPro.TextMeshProUGUI>().text).Replace("\n", ", ")}\" at screen {marker.transform.position.x:0} {marker.transform.position.y:0}";
                text.AppendLine($"  finder: marker {mark}; trail {(trail == null ? "hidden" : trail.GetComponent<LineRenderer>().positionCount + " points")}; glow {string.Join(", ", glows.DefaultIfEmpty("none"))}");
            }
            text.AppendLine($"  trees {Live<TreeBase>().Count()}, logs {Live<TreeLog>().Count()}, stumps {stumps}, on the ground: {string.Join(", ", loose.DefaultIfEmpty("nothing"))}");
            return text.ToString();
        }

        /// <summary>Keeps the main camera behind and above the local player, looking the way the player faces.</summary>
        private sealed class FollowCamera : MonoBehaviour
        {
            private void LateUpdate()
            {
                if (Player.m_localPlayer == null) return;
                Transform player = Player.m_localPlayer.transform;
                transform.position = player.position - player.forward * 4f + Vector3.up * 2.5f;
                transform.rotation = Quaternion.LookRotation(player.position + player.forward * 10f + Vector3.up * 1.5f - transform.position, Vector3.up);
            }
        }

        private static IEnumerable<T> Live<T>() where T : Component =>
            Object.FindObjectsOfType<T>().Where(c => c != null && c.gameObject.activeInHierarchy).OrderBy(c => c.transform.position.x).ThenBy(c => c.transform.position.z);

        private static string At(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.#} {1:0.#})", p.x, p.z);

        private static string Name(Component c)
        {
            Piece piece = c.GetComponent<Piece>();
            string name = piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : Utils.GetPrefabName(c.gameObject);
            return Localization.instance.Localize(name);
        }

        private static string Items(Inventory inventory)
        {
            if (inventory == null || inventory.GetAllItems().Count == 0)
            {
                return "nothing";
            }
            // Crafted items are listed with their crafter's name, as their tooltip shows it.
            return string.Join(", ", inventory.GetAllItems().GroupBy(i => (i.m_shared.m_name, Crafter: i.m_crafterName ?? ""))
                .Select(g => $"{g.Sum(i => i.m_stack)} {Localization.instance.Localize(g.Key.m_name)}"
                    + (g.Key.Crafter.Length > 0 ? $" (crafted by {g.Key.Crafter})" : "")));
        }
    }
}
