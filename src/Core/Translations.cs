/*
 * Reads each embedded resource whose name starts with the translations prefix and ends in ".json",
 * and hands its whole text to Jotunn's localization under the language named between prefix and
 * suffix.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;

namespace DvergrWorkers.Core;

/// <summary>
/// Translation tables for Valheim's language codes, stored as JSON-resource files and read by Jotunn.
/// </summary>
internal static class Translations
{
    private const string ResourcePrefix = "DvergrWorkers.Translations.";
    private const string ResourceSuffix = ".json";

    public static void Load()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        Assembly assembly = Assembly.GetExecutingAssembly();

        foreach (string resource in assembly.GetManifestResourceNames())
        {
            // Ordinal comparison keeps the match independent of the current culture; any other
            // embedded resource is skipped.
            if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                !resource.EndsWith(ResourceSuffix, StringComparison.Ordinal))
            {
                continue;
            }

            // For example, "DvergrWorkers.Translations.English.json" yields "English".
            string language = resource.Substring(ResourcePrefix.Length, resource.Length - ResourcePrefix.Length - ResourceSuffix.Length);
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
            {
                localization.AddJsonFile(language, reader.ReadToEnd());
            }
        }
    }
}
