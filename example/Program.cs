using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandInHost;
using UnityEngine;

/// <summary>
/// Loads the plug-in in the stand-in host and plays a scene file: one command a line, '#' starts
/// a comment, positions are x z in metres on the ground.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <scene file>");
            return 2;
        }

        var lines = File.ReadAllLines(args[0])
            .Select((text, index) => (Number: index + 1, Words: Words(text)))
            .Where(line => line.Words.Length > 0)
            .ToList();

        // Config lines are written to the plug-in's cfg file before it loads.
        var config = lines.Where(l => l.Words[0] == "config")
            .Select(l => (l.Words[1], l.Words[2], string.Join(" ", l.Words.Skip(3))))
            .ToList();
        // Because config lines are gathered from the whole file before the host starts, one
        // written below the commands still takes effect before the first command.
        Host host = Host.Start(config);

        foreach (var (number, words) in lines.Where(l => l.Words[0] != "config"))
        {
            Console.WriteLine($"> {string.Join(" ", words)}");
            try
            {
                Play(host, words);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is IndexOutOfRangeException)
            {
                Console.Error.WriteLine($"line {number}: {ex.Message}");
                return 1;
            }
        }
        return 0;
    }

    private static string[] Words(string line)
    {
        // Everything from the first '#' on is cut, so no word can contain '#'. A null separator
        // splits on any whitespace, and empty entries are removed, so "put  Wood 3" gives three
        // words.
        int comment = line.IndexOf('#');
        if (comment >= 0)
        {
            line = line.Substring(0, comment);
        }
        return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// The invariant culture makes "1.5" read the same under any machine locale. A malformed number
    /// throws FormatException, which Main reports as an error on that line.
    /// </summary>
    private static float F(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    private static void Play(Host host, string[] w)
    {
        // A command with too few words throws IndexOutOfRangeException when the missing w[i] is
        // read, and an unknown first word throws ArgumentException. Main's filter catches both and
        // ends the run.
        switch (w[0])
        {
            case "time":
                host.SetTime(F(w[1]));
                break;
            case "player":
                host.MovePlayer(F(w[1]), F(w[2]));
                break;
            case "place":
                host.Place(w[1], F(w[2]), F(w[3]), w.Length > 4 ? F(w[4]) : 0f);
                break;
            case "put":
                Console.WriteLine($"  {host.Put(w[1], int.Parse(w[2]), F(w[3]), F(w[4]))} {w[1]} put in");
                break;
            case "drop":
                host.Drop(w[1], int.Parse(w[2]), F(w[3]), F(w[4]));
                break;
            case "remove":
                Console.WriteLine($"  removed {host.Remove(F(w[1]), F(w[2])) ?? "nothing"}");
                break;
            case "damage":
                // Words 4 and 5 give an optional ground position passed with the hit. It is used
                // only when both are present, so "damage 1 2 30 5" passes null.
                Vector3? attacker = w.Length > 5 ? new Vector3(F(w[4]), 0f, F(w[5])) : (Vector3?)null;
                Console.WriteLine($"  hit {host.Damage(F(w[1]), F(w[2]), F(w[3]), attacker) ?? "nothing"}");
                break;
            case "use":
            case "altuse":
                Console.WriteLine($"  used {host.Use(F(w[1]), F(w[2]), w[0] == "altuse") ?? "nothing"}");
                break;
            case "hover":
                foreach (string line in (Host.Plain(host.Hover(F(w[1]), F(w[2]))) ?? "nothing to hover").Split('\n'))
                {
                    Console.WriteLine("  | " + line);
                }
                break;
            case "water":
                ZoneSystem.instance.AddPond(new Vector3(F(w[1]), 0f, F(w[2])), F(w[3]), F(w[4]));
                break;
            case "cultivate":
                Heightmap.Cultivate(new Vector3(F(w[1]), 0f, F(w[2])), F(w[3]));
                break;
            case "run":
                host.Run(F(w[1]));
                break;
            case "show":
                Console.Write(host.Show());
                break;
            default:
                throw new ArgumentException("unknown command " + w[0]);
        }
    }
}
