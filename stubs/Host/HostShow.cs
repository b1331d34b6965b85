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
            Each<Container>(text, "chest", true, container => Items(container.GetInventory()));
            Each<Smelter>(text, "machine", true, smelter => $"fuel {smelter.GetFuel():0.#}, queue {smelter.GetQueueSize()}, processed {smelter.GetProcessedQueueSize()}");
            Each<CookingStation>(text, "station", true, station => $"fuel {station.GetFuel():0.#}, free slot {station.GetFreeSlot()}, done {station.HaveDoneItem()}");
            Each<Fireplace>(text, "fire", true, fire => $"fuel {fire.GetFuel():0.##} of {fire.m_maxFuel}");
            Each<ShieldGenerator>(text, "shield", true, shield => $"fuel {shield.GetFuel():0.##} of {shield.m_maxFuel}");
            Each<SapCollector>(text, "sap extractor", false, sap => $"level {sap.GetLevel()}");
            Each<Fermenter>(text, "fermenter", false, fermenter => $"content {fermenter.GetContent()}, fermenting {fermenter.GetFermentationTime():0}s");
            Each<Beehive>(text, "beehive", false, hive => $"honey {hive.GetHoneyLevel()}");
            Each<Plant>(text, "plant", true, plant => plant.GetGrowthText());
            Each<Pickable>(text, "crop", true, pickable => pickable.m_picked ? "picked" : "ripe");
            Each<WearNTear>(text, "piece", true, piece => $"health {piece.GetHealthPercentage() * 100f:0}%", piece => piece.GetComponent<Container>() == null);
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

        /// <summary>A line for each live T (only those the filter passes, when given): "  kind name at (x z): state", the name left out unless named.</summary>
        private static void Each<T>(StringBuilder text, string kind, bool named, System.Func<T, string> state, System.Func<T, bool> filter = null) where T : Component
        {
            foreach (T c in filter == null ? Live<T>() : Live<T>().Where(filter))
            {
                text.AppendLine($"  {kind}{(named ? " " + Name(c) : "")} at {At(c.transform.position)}: {state(c)}");
            }
        }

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
