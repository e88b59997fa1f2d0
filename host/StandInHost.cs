// The host's part: the BepInEx chainloader (plugins from MT.dll and the Jotunn replacement), then the game's
// (a single-player world with a local Player, frames at a fixed step) and the typed lines of README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public sealed class StandInHost
    {
        /// <summary>
        /// Every frame the host runs is passed this step, so waits are counted in frames. At 0.02,
        /// one second is 50 frames.
        /// </summary>
        public const float Step = 0.02f;
        private readonly TextWriter _out;
        /// <summary>
        /// Every printed line is kept here in order, whether or not a writer was given.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// The output may be null. Lines are then only kept in the log.
        /// </summary>
        public StandInHost(TextWriter output) { _out = output; }

        /// <summary>Lines of log, console, chat and messages printed so far.</summary>
        public IReadOnlyList<string> Log => _log;
        /// <summary>
        /// Counts Unity errors, exceptions and assertions, plus BepInEx entries at Error or Fatal
        /// level. Only the handlers that Start attaches add to it.
        /// </summary>
        public int Errors { get; private set; }

        public void Print(string line)
        {
            _log.Add(line);
            _out?.WriteLine(line);
        }

        public void Start()
        {
            // Both handlers are attached before the chainloader runs, so messages logged while
            // plugins load are also counted and printed.
            Debug.Logged += (type, message) =>
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Errors++;
                Print("[Unity " + type + "] " + message);
            };
            BepInEx.Logging.Logger.Written += e =>
            {
                // BepInEx levels are flags, with Fatal and Error as the lowest non-zero values.
                // This test therefore counts exactly those two, and None is excluded by the second
                // check.
                if (e.Level <= LogLevel.Error && e.Level != LogLevel.None) Errors++;
                Print(e.ToString());
            };
            // Each process gets its own game root under the temporary folder, keyed by its process
            // id. Two runs at once therefore never share files.
            string root = Path.Combine(Path.GetTempPath(), "mt-host-" + Environment.ProcessId);
            BepInEx.Paths.SetGameRoot(root);
            Chainloader.Start(new[] { typeof(Jotunn.Main).Assembly, Assembly.Load("MT") });
            // Two frames run before the world exists and five after it starts. Work queued at
            // start-up then has frames to run in before the first typed line.
            Frames(2);
            GameWorld.StartWorld();
            Frames(5);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.RunFrame(Step);
        }

        /// <summary>
        /// Seconds are rounded up to whole frames, and at least one frame always runs. For example,
        /// 0.05 s gives ceil(2.5) = 3 frames, and 0 gives 1 frame.
        /// </summary>
        public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Ceiling(seconds / Step)));

        /// <summary>One typed line: a verb of the host, or else a line for the game's console.</summary>
        public void Execute(string line)
        {
            // Blank lines and lines starting with # do nothing and run no frame.
            line = line?.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#")) return;
            // The verb is the text up to the first space. Rest is everything after it, trimmed, or
            // empty for a bare verb.
            string verb = line.Split(' ')[0];
            string rest = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : "";
            switch (verb)
            {
                case "wait": Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                // Input verbs run one frame afterwards so the change is seen within a frame.
                case "key": Input.Press(Key(rest)); Frames(1); break;
                case "hold": Input.Hold(Key(rest)); Frames(1); break;
                case "release": Input.Release(Key(rest)); Frames(1); break;
                case "click": GUI.QueueClick(rest); Frames(1); break;
                case "type": GUI.QueueTyping(rest); Frames(1); break;
                case "drag":
                    // "A -> B" drags from text A to text B. Three frames then run for the queued
                    // drag.
                    int arrow = rest.IndexOf("->", StringComparison.Ordinal);
                    if (arrow < 0) { Print("drag: TEXT -> TEXT"); break; }
                    GUI.QueueDrag(rest.Substring(0, arrow).Trim(), rest.Substring(arrow + 2).Trim());
                    Frames(3);
                    break;
                case "mouse":
                    // Takes the first two numbers, in invariant format, for example "mouse 10 -5".
                    float[] move = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    Input.MoveMouse(move[0], move[1]);
                    Frames(1);
                    break;
                case "scroll": Input.mouseScrollDelta = new Vector2(0f, float.Parse(rest, CultureInfo.InvariantCulture)); Frames(1); break;
                // One frame runs first, so the printed text reflects every earlier command. GUI
                // text is printed before the world's screen text.
                case "screen": Frames(1); foreach (string text in GUI.LastFrameText.Concat(GameWorld.ScreenText())) Print("screen: " + text); break;
                case "interact":
                    // "interact alt NAME" strips the prefix and passes the alternate flag.
                    bool alt = rest.StartsWith("alt ");
                    Print(GameWorld.Interact(alt ? rest.Substring(4).Trim() : rest, alt));
                    Frames(1);
                    break;
                // hover and inspect only print and run no frame.
                case "hover": Print(GameWorld.Hover(rest)); break;
                case "config": Print(Config(rest)); Frames(1); break;
                case "build": Print(GameWorld.Build(rest)); Frames(1); break;
                case "inspect": Print(GameWorld.Inspect(rest)); break;
                case "face":
                    // Face returns null when nothing has that name. Otherwise it gives the mouse
                    // movement that points the look at it.
                    string faced = GameWorld.Face(rest, out Vector2 turn);
                    if (faced == null) { Print("face: nothing named " + rest); break; }
                    Input.MoveMouse(turn.x, turn.y);
                    // The body turns toward the look at its turn speed.
                    Player me = Player.m_localPlayer;
                    // At least one frame runs. More follow until the body's forward is within 1
                    // degree of the look flattened to the ground, up to 50 frames, which is one
                    // second at Step.
                    for (int i = 0; i < 50 && (i == 0 || Vector3.Angle(me.transform.forward, Vector3.ProjectOnPlane(me.GetLookDir(), Vector3.up)) > 1f); i++) Frames(1);
                    Print("face: " + faced);
                    break;
                // Any other line goes to chat when it starts with a slash, and to the game's
                // console otherwise.
                default: if (line.StartsWith("/")) GameWorld.Chat(line); else GameWorld.Console(line); Frames(1); break;
            }
        }

        /// <summary>Sets a plugin's config entry as the configuration manager does ("GUID SECTION KEY VALUE"; a section or key
        /// may hold spaces), so that its SettingChanged fires and the file is saved.</summary>
        private static string Config(string line)
        {
            // The first word is the plugin GUID. A plugin that is missing or has no instance is
            // reported and nothing is set.
            string guid = line.Split(' ')[0], rest = line.Substring(guid.Length).Trim();
            if (!Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo info) || info.Instance == null) return "config: no plugin " + guid;
            ConfigFile file = info.Instance.Config;
            // The longest section matching whole words at the start wins. For example, with
            // sections "Hud" and "Hud Bars", the line "Hud Bars Scale 2" picks "Hud Bars".
            string section = file.Keys.Select(d => d.Section).Where(s => rest == s || rest.StartsWith(s + " ")).OrderByDescending(s => s.Length).FirstOrDefault();
            if (section == null) return "config: " + guid + " has no such section; its sections: " + string.Join(", ", file.Keys.Select(d => d.Section).Distinct());
            rest = rest.Substring(section.Length).Trim();
            // Keys are matched the same way within the chosen section. The text after the key is
            // the value.
            ConfigDefinition key = file.Keys.Where(d => d.Section == section && (rest == d.Key || rest.StartsWith(d.Key + " "))).OrderByDescending(d => d.Key.Length).FirstOrDefault();
            if (key == null) return "config: [" + section + "] has no such key; its keys: " + string.Join(", ", file.Keys.Where(d => d.Section == section).Select(d => d.Key));
            file[key].SetSerializedValue(rest.Substring(key.Key.Length).Trim());
            // The value is read back after setting, so the printed line shows what the entry
            // actually holds.
            return "config: [" + section + "] " + key.Key + " = " + file[key].GetSerializedValue();
        }

        /// <summary>
        /// A single digit maps to its Alpha key, so "5" becomes Alpha5. Other names are parsed
        /// ignoring case.
        /// </summary>
        private static KeyCode Key(string name) =>
            (KeyCode)Enum.Parse(typeof(KeyCode), name.Length == 1 && char.IsDigit(name[0]) ? "Alpha" + name : name, true);
    }
}
