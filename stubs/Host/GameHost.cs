// The console host: plays the game process for the plugins. It loads them as BepInEx's chainloader does, runs Unity's player loop (Update, LateUpdate, OnGUI) on a simulated clock, and drives a game session from typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var host = new GameHost(Console.Out, Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"), !args.Contains("--no-moderation"), !args.Contains("--no-game")))
            {
                string line;
                while (!host.Quit && (line = Console.ReadLine()) != null) { if (Console.IsInputRedirected && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim()); host.Execute(line); }
            }
        }
    }

    public sealed class GameHost : IDisposable
    {
        public const float FrameSeconds = 0.1f;
        public const string Help = "Commands: host [room] | client [room] | disconnect | join <name> <steamid> | leave <player> | level [name] | lobby | valuable <name> <value> | enemy <x> [y] [z] | grab <player> <valuable> | drop <player> <valuable> | hit <valuable> <loss> [unapplied] [from <player>] | phase <state> | wait <seconds> | press <key> | screen | click <text> | type [text] | quit";
        private readonly TextWriter output; private readonly bool game;
        private readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
        public bool Quit { get; private set; }

        /// <param name="game">False starts without the game's types: the game assembly is never loaded and the session commands are refused.</param>
        public GameHost(TextWriter output, string configPath, bool moderation = true, bool game = true)
        {
            this.output = output; this.game = game;
            ManualLogSource.Written += Log;
            UnityEngine.Object.DestroyAll(); Chainloader.PluginInfos.Clear(); Time.unscaledTime = 0; Input.Down.Clear(); GUI.Click = null; GUI.Typed = null;
            Paths.ConfigPath = configPath;
            if (game) World.Reset();
            SceneManager.LoadScene("Main Menu");
            Load(moderation ? new[] { "LateJoinPlus.dll", "RentaLia.dll" } : new[] { "RentaLia.dll" });
            Frame();
        }

        private void Log(string line) { output.WriteLine(line); }

        /// <summary>Finds the plugin classes in each file and starts them with their dependencies first.</summary>
        private void Load(string[] files)
        {
            var types = files.SelectMany(f => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, f)).GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var manager = new GameObject("BepInEx_Manager");
            while (types.Count > 0)
            {
                var next = types.First(t => !t.GetCustomAttributes<BepInDependency>().Any(d => types.Any(o => o.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)));
                types.Remove(next);
                var plugin = (BaseUnityPlugin)manager.AddComponent(next);
                Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                plugins.Add(plugin); Send(plugin, "Awake");
            }
        }

        /// <summary>Calls a Unity message; an exception is logged, as the engine does, and the loop goes on.</summary>
        private void Send(BaseUnityPlugin plugin, string message)
        {
            if (!plugin) return;
            try { plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null); }
            catch (TargetInvocationException ex) { output.WriteLine("[Error  :       Unity] " + ex.InnerException); }
        }

        private void Frame()
        {
            Time.unscaledTime += FrameSeconds;
            foreach (var p in plugins.ToArray()) Send(p, "Update");
            foreach (var p in plugins.ToArray()) Send(p, "LateUpdate");
            GUI.BeginFrame();
            foreach (var p in plugins.ToArray()) Send(p, "OnGUI");
            Input.Down.Clear(); GUI.Click = null; GUI.Typed = null;
        }

        /// <summary>Runs one typed command; each but wait, screen and quit runs one frame after it, and a click one more, to draw what it changed.</summary>
        public void Execute(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#") || Quit) return;
            string command = words[0].ToLowerInvariant(), rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (command)
                {
                    case "wait": for (int i = (int)Math.Round(float.Parse(rest, CultureInfo.InvariantCulture) / FrameSeconds); i > 0; i--) Frame(); return;
                    case "screen": Print(); return;
                    case "quit": Dispose(); return;
                    case "help": output.WriteLine(Help); return;
                    case "press": Input.Down.Add((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); break;
                    case "click": Click(rest); Frame(); break;
                    case "type": GUI.Typed = rest; break;
                    default:
                        if (!game) throw new InvalidOperationException("The game's types are not loaded (--no-game).");
                        output.WriteLine(World.Do(command, words.Skip(1).ToArray())); break;
                }
                Frame();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is IndexOutOfRangeException) { output.WriteLine("! " + ex.Message); }
        }

        private static string Flat(string text) => text.Replace("\n", " | ");

        /// <summary>The last frame's controls, a line per row from top to bottom: [button], &lt;text field&gt;, plain labels.</summary>
        private void Print()
        {
            foreach (var row in GUI.Drawn.Where(c => c.Text.Length > 0 || c.Kind == "field").GroupBy(c => (int)Math.Round(c.Screen.y)).OrderBy(r => r.Key))
                output.WriteLine(string.Join("   ", row.OrderBy(c => c.Screen.x).Select(c => c.Kind == "button" ? "[" + Flat(c.Text) + "]" + (c.Enabled ? "" : " (disabled)") : c.Kind == "field" ? "<" + c.Text + ">" : Flat(c.Text))));
        }

        /// <summary>Clicks the middle of the control that reads the text: an exact reading first, then a button.</summary>
        private static void Click(string text)
        {
            var control = GUI.Drawn.Where(c => c.Text.Length > 0 && Flat(c.Text).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(c => Flat(c.Text).Equals(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(c => c.Kind == "button" ? 0 : 1).FirstOrDefault()
                ?? throw new ArgumentException("Nothing on screen reads \"" + text + "\".");
            GUI.Click = new Vector2(control.Screen.x + control.Screen.width / 2, control.Screen.y + control.Screen.height / 2);
        }

        /// <summary>Quits as the engine does: OnApplicationQuit, then OnDestroy, for each plugin.</summary>
        public void Dispose()
        {
            if (Quit) return; Quit = true;
            foreach (var p in plugins) Send(p, "OnApplicationQuit");
            foreach (var p in plugins) { Send(p, "OnDestroy"); UnityEngine.Object.Destroy(p); }
            ManualLogSource.Written -= Log;
        }
    }
}
