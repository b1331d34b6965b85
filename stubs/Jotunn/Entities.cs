// Stand-in for Jotunn's entities: a custom piece resolved against the game's items, and a plug-in's translations.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Newtonsoft.Json;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        /// <summary>Writes the config onto the prefab's Piece, each requirement resolved to its item prefab.</summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            // fixReference is ignored in this stub, whereas Jotunn uses it to swap mock references
            // on the prefab for the game's real objects.
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            // A category name that is not a built-in PieceCategory is dropped here and the prefab
            // keeps its own; Jotunn registers it as a new category.
            if (Enum.TryParse(pieceConfig.Category, out Piece.PieceCategory category))
            {
                Piece.m_category = category;
            }
            GameObject station = string.IsNullOrEmpty(pieceConfig.CraftingStation) ? null : ZNetScene.instance.GetPrefab(pieceConfig.CraftingStation);
            Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            Piece.m_resources = pieceConfig.Requirements
                .Select(r => new Piece.Requirement
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_recover = r.Recover,
                })
                .Where(r => r.m_resItem != null)
                .ToArray();
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Adds a flat JSON object of key/translation pairs for a language; the selected language's
        /// words reach the game's Localization at once.
        /// </summary>
        public void AddJsonFile(string language, string fileContent)
        {
            var words = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent);
            if (!_languages.TryGetValue(language, out var table))
            {
                _languages[language] = table = new Dictionary<string, string>();
            }
            foreach (var pair in words)
            {
                table[pair.Key] = pair.Value;
            }
            Apply();
        }

        internal void Apply()
        {
            Localization game = Localization.instance;
            if (game != null && _languages.TryGetValue(game.GetSelectedLanguage(), out var table))
            {
                foreach (var pair in table)
                {
                    game.AddWord(pair.Key, pair.Value);
                }
            }
        }
    }
}
