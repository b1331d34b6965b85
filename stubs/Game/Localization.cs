// Stand-in for the game's Localization: words per language, and $token / $1 replacement in texts.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    public static Localization instance { get; private set; }

    public string m_language = "English";

    /// <summary>Translations by language, then by key (without the $).</summary>
    public Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();

    /// <summary>What the key tokens ($KEY_Use ...) read as.</summary>
    public Dictionary<string, string> m_keys = new Dictionary<string, string>
    {
        { "Use", "E" },
        { "AltPlace", "Left Shift" },
    };

    public Localization()
    {
        instance = this;
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds (or replaces) a word of the selected language; the key is without the $.</summary>
    public void AddWord(string key, string text)
    {
        if (!m_words.TryGetValue(m_language, out Dictionary<string, string> words))
        {
            words = new Dictionary<string, string>();
            m_words[m_language] = words;
        }
        words[key] = text;
    }

    /// <summary>Each $token becomes its translation; $KEY_x the key's name; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        m_words.TryGetValue(m_language, out Dictionary<string, string> words);
        return Token.Replace(text, match =>
        {
            string key = match.Groups[1].Value;
            if (words != null && words.TryGetValue(key, out string word))
            {
                return word;
            }
            if (key.StartsWith("KEY_"))
            {
                string button = key.Substring(4);
                return m_keys.TryGetValue(button, out string name) ? name : button;
            }
            return match.Value;
        });
    }

    /// <summary>Localizes the text, then puts each word (localized) in place of $1, $2 ...</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length; i >= 1; i--)
        {
            result = result.Replace("$" + i, Localize(words[i - 1]));
        }
        return result;
    }
}
