using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace DvergrWorkers.Core;

/// <summary>
/// Helpers for building and speaking in-game text.
/// </summary>
internal static class Text
{
    private const char Separator = '|';

    /// <summary>
    /// Joins a translation token with its runtime values, separated so that Show() can translate and format it.
    /// </summary>
    public static string Of(string token, params object[] words)
    {
        // Invariant culture keeps 1.5 from becoming 1,5 on other locales. E.g. Of("$t", "Bo", 3)
        // gives "$t|Bo|3". A value containing '|' would split into extra arguments in Show.
        return words.Length == 0
            ? token
            : token + Separator + string.Join(Separator.ToString(), words.Select(w => Convert.ToString(w, CultureInfo.InvariantCulture)));
    }

    /// <summary>Text to be spoken or displayed to the player, translated if it is carrying a token.</summary>
    public static string Show(string text)
    {
        // Without Localization the text comes back raw, separators included.
        if (string.IsNullOrEmpty(text) || Localization.instance == null)
        {
            return text;
        }

        string[] parts = text.Split(Separator);
        if (parts.Length == 1)
        {
            return Localization.instance.Localize(text);
        }

        // Each argument is localized too, so an argument may itself be a token.
        var arguments = parts.Skip(1).Select(Localization.instance.Localize).ToArray();
        return Localization.instance.Localize(parts[0], arguments);
    }

    /// <summary>
    /// A piece's display name, taken from the <see cref="Piece"/> on the object or one of its parents,
    /// or else the prefab's name with underscores turned into spaces.
    /// </summary>
    public static string NameOf(GameObject go)
    {
        Piece piece = go.GetComponentInParent<Piece>();
        return piece != null && !string.IsNullOrEmpty(piece.m_name)
            ? piece.m_name
            : Utils.GetPrefabName(go).Replace('_', ' ');
    }

    /// <summary>
    /// Joins words as a list: the last two with the given conjunction token, the others with commas.
    /// </summary>
    public static string JoinOr(System.Collections.Generic.IReadOnlyList<string> words)
    {
        return Join(words, "$dw_or");
    }

    public static string JoinAnd(System.Collections.Generic.IReadOnlyList<string> words)
    {
        return Join(words, "$dw_and");
    }

    private static string Join(System.Collections.Generic.IReadOnlyList<string> words, string conjunction)
    {
        if (words.Count > 1)
        {
            // ["a", "b", "c"] gives "a, b $dw_or c"; the conjunction stays a token until the text
            // is localized.
            return string.Join(", ", words.Take(words.Count - 1)) + " " + conjunction + " " + words[words.Count - 1];
        }

        // A single word comes back as it is; no words give an empty string.
        return string.Concat(words);
    }
}
