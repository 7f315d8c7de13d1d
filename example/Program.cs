/*
 * Runs a console loop over one Scene, which is disposed when input ends. Each line is split into
 * at most three words and dispatched: talk sends a request to the game server through the shared
 * client, send calls a method on a named active object, wait advances the frames, and show prints
 * an object's tree.
 */
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Starts the scene against the game server stand-in (an argument names another data file), then
/// reads commands: talk type [msg], send object method, wait seconds, show object.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        using (Scene scene = new Scene(args.Length > 0 ? args[0] : null))
        {
            Console.WriteLine("ready: talk <type> [msg] | send <object> <method> | wait <seconds> | show <object>");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // With a count of 3, the last word keeps its spaces, so "talk sclb a b" gives
                // ["talk", "sclb", "a b"]. A blank line gives an empty array, and word[0] then
                // throws IndexOutOfRangeException, which the filter below catches.
                string[] word = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (word[0])
                    {
                        case "talk":
                            Global.mInterClient.IconTalk(word[1], string.Empty, word.Length > 2 ? word[2] : string.Empty);
                            break;
                        case "send":
                            // SendMessage is called with no argument.
                            Find(word[1]).SendMessage(word[2]);
                            break;
                        case "wait":
                            // Parsing with the invariant culture makes "0.5" mean half a second
                            // under any system locale.
                            scene.Run(float.Parse(word[1], CultureInfo.InvariantCulture));
                            break;
                        case "show":
                            Console.Write(Scene.Show(Find(word[1]).transform));
                            break;
                        default:
                            Console.WriteLine("unknown command: " + line);
                            break;
                    }
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is MemberAccessException || e is ArgumentException)
                {
                    // Only these exception types are reported while the loop carries on; any other
                    // exception ends the program.
                    Console.WriteLine(line + ": " + e.Message);
                }
            }
        }
    }

    private static GameObject Find(string name)
    {
        GameObject obj = GameObject.Find(name);
        if (obj == null)
        {
            throw new ArgumentException("no active object " + name);
        }
        return obj;
    }
}
