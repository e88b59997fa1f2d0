/*
 * Plays a configurable game sfx prefab when a spell is released early, and exposes the sound name
 * used by the Disrupt Magic wave. Both names live in BepInEx config entries created by Bind; until
 * Bind has run, the getter and Play fall back to the default name. Bind also registers console
 * commands. mt_sounds builds a sorted, numbered list of sfx_ prefabs, and mt_play and the two pick
 * commands accept either an index into that list or a raw name. The pick commands write the
 * config, and the entries' change handlers preview the new sound. PlayLocal spawns the prefab and,
 * when the tail setting is above 0.01, attaches SoundTail to skip into the clip.
 */
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.CastingPresentation
{
    /// <summary>When a spell is released before it is charged. Sounds come from the game's own sfx prefabs.</summary>
    internal static class CastingFizzle
    {
        private const string FizzleDefault = "sfx_shieldgenerator_shutdown";
        private const string DisruptDefault = "sfx_shieldgenerator_shutdown";

        /// <summary>
        /// Minimum gap, in seconds, between two accepted Play calls.
        /// </summary>
        private const float MinGap = 0.6f;
        private static ConfigEntry<string> _fizzle;
        private static ConfigEntry<string> _disrupt;
        private static ConfigEntry<float> _tail;
        private static readonly List<string> Listed = new List<string>();
        /// <summary>
        /// Starting at -10 lets the first Play pass the gap check at any Time.time of 0 or more.
        /// </summary>
        private static float _last = -10f;

        internal static string DisruptSound
        {
            get { return _disrupt == null ? DisruptDefault : _disrupt.Value; }
        }

        internal static void Bind(ConfigFile config)
        {
            // The allowed range keeps the start point before the clip's end. For example, 0.95
            // starts playback 95% of the way through the clip.
            _tail = config.Bind("Sound", "MagicBreakSoundStart", 0.55f, new ConfigDescription("Where those two sounds start, as a fraction of the clip (0 = whole sound, 0.55 = only its ending).", new AcceptableValueRange<float>(0f, 0.95f)));
            _fizzle = config.Bind("Sound", "MagicBreakSound", FizzleDefault, "Vanilla sfx prefab played when a spell is released before its minimum channel (none = silent). List them with mt_sounds.");
            _disrupt = config.Bind("Sound", "DisruptMagicBreakSound", DisruptDefault, "Vanilla sfx prefab of the Disrupt Magic wave (none = silent). List them with mt_sounds.");
            // A change from any source, including PickCommand, plays the newly chosen sound at the
            // local player.
            _fizzle.SettingChanged += delegate { Preview(_fizzle.Value); };
            _disrupt.SettingChanged += delegate { Preview(_disrupt.Value); };
            CommandManager.Instance.AddConsoleCommand(new ListCommand());
            CommandManager.Instance.AddConsoleCommand(new PickCommand("mt_fizzle", "Early-release sound: mt_fizzle <number from mt_sounds | sfx name | none>", delegate { return _fizzle; }));
            CommandManager.Instance.AddConsoleCommand(new PickCommand("mt_disrupt", "Disrupt Magic sound: mt_disrupt <number from mt_sounds | sfx name | none>", delegate { return _disrupt; }));
            CommandManager.Instance.AddConsoleCommand(new PlayCommand());
        }

        internal static void Play(Character caster)
        {
            // A null caster, or a call within MinGap of the last accepted one, is dropped. Only
            // accepted calls move _last, so calls arriving every 0.5 s play at 0, 1.0, 2.0 and so
            // on: every other call.
            if (caster == null || Time.time - _last < MinGap)
            {
                return;
            }
            _last = Time.time;
            // The sound is spawned 1.2 above the caster's root, the same offset used by the
            // preview and mt_play.
            PlayLocal(_fizzle != null ? _fizzle.Value : FizzleDefault, caster.transform.position + Vector3.up * 1.2f);
        }

        private static void Preview(string name)
        {
            if (Player.m_localPlayer != null)
            {
                PlayLocal(name, Player.m_localPlayer.transform.position + Vector3.up * 1.2f);
            }
        }

        private sealed class ListCommand : ConsoleCommand
        {
            public override string Name { get { return "mt_sounds"; } }
            public override string Help { get { return "Lists every game sound (sfx_*), numbered. Optional filter: mt_sounds staff"; } }
            public override void Run(string[] args)
            {
                // Rebuilds Listed with the optional filter. The printed numbers are the ones later
                // commands resolve against, so after a filtered listing a number refers to the
                // filtered list.
                Refresh(args.Length > 0 ? args[0] : null);
                for (int i = 0; i < Listed.Count; i++)
                {
                    Print(i + " = " + Listed[i]);
                }
                Print(Listed.Count + " sounds. Try: mt_play <n>, mt_fizzle <n>, mt_disrupt <n>. Now fizzle = " + _fizzle?.Value + ", disrupt = " + _disrupt?.Value);
            }
        }

        private sealed class PlayCommand : ConsoleCommand
        {
            public override string Name { get { return "mt_play"; } }
            public override string Help { get { return "Plays a sound without saving it: mt_play <number from mt_sounds | sfx name>"; } }
            public override void Run(string[] args)
            {
                // Resolve returns null for an out-of-range number, and that case prints the help
                // text.
                string name = args.Length > 0 ? Resolve(args[0]) : null;
                if (name == null)
                {
                    Print(Help);
                    return;
                }
                // Prints "Not found" both when there is no local player and when PlayLocal fails,
                // for example for "none" or an unknown prefab.
                Print((Player.m_localPlayer != null && PlayLocal(name, Player.m_localPlayer.transform.position + Vector3.up * 1.2f) ? "Playing " : "Not found: ") + name);
            }
        }

        private sealed class PickCommand : ConsoleCommand
        {
            private readonly string _name;
            private readonly string _help;
            /// <summary>
            /// The entry is fetched through the delegate on every run, so the command uses whatever
            /// the static field holds at that moment.
            /// </summary>
            private readonly Func<ConfigEntry<string>> _entry;
            internal PickCommand(string name, string help, Func<ConfigEntry<string>> entry) { _name = name; _help = help; _entry = entry; }
            public override string Name { get { return _name; } }
            public override string Help { get { return _help; } }
            public override void Run(string[] args)
            {
                ConfigEntry<string> config = _entry();
                string name = args.Length > 0 ? Resolve(args[0]) : null;
                if (config == null || name == null)
                {
                    Print(_help);
                    return;
                }
                // "none" is accepted without a lookup. Any other name must exist as a prefab in
                // ZNetScene before it is saved.
                if (name != "none" && (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(name) == null))
                {
                    Print("Not found: " + name);
                    return;
                }
                // Assigning the value it already has would raise no SettingChanged, so the preview
                // is played directly. Otherwise the change handler added in Bind previews the
                // sound.
                if (config.Value == name)
                {
                    Preview(name);
                }
                else
                {
                    config.Value = name;
                }
                Print(_name + " = " + name);
            }
        }

        /// <summary>
        /// Collects prefab names that start with "sfx_", ignoring case, and that optionally contain
        /// the filter. The case-insensitive sort makes the numbering repeat for the same set of
        /// prefabs.
        /// </summary>
        private static void Refresh(string filter)
        {
            Listed.Clear();
            if (ZNetScene.instance == null)
            {
                return;
            }
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || !prefab.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(filter) || prefab.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Listed.Add(prefab.name);
                }
            }
            Listed.Sort(StringComparer.OrdinalIgnoreCase);
        }

        private static string Resolve(string arg)
        {
            // A numeric argument is an index into Listed. If nothing has been listed yet, an
            // unfiltered list is built first, so "3" then means the fourth sfx name in sorted
            // order. A non-numeric argument is returned unchanged as a name.
            if (int.TryParse(arg, out int index))
            {
                if (Listed.Count == 0)
                {
                    Refresh(null);
                }
                return index >= 0 && index < Listed.Count ? Listed[index] : null;
            }
            return arg;
        }

        private static void Print(string line)
        {
            if (Console.instance != null)
            {
                Console.instance.Print(line);
            }
            // Each line also goes to the Unity log with the mod prefix, even when no console
            // exists.
            Debug.Log("[PRIRONOR.Magic] " + line);
        }

        // Moves every playing AudioSource of a spawned sound prefab to a fraction of its clip.
        private sealed class SoundTail : MonoBehaviour
        {
            /// <summary>
            /// The audio types and their properties are looked up by assembly-qualified name. If
            /// any required lookup fails, the component removes itself on its first LateUpdate.
            /// </summary>
            private static readonly Type SourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            private static readonly PropertyInfo ClipProp = SourceType?.GetProperty("clip");
            private static readonly PropertyInfo TimeProp = SourceType?.GetProperty("time");
            private static readonly PropertyInfo Playing = SourceType?.GetProperty("isPlaying");
            private static readonly PropertyInfo Length = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule")?.GetProperty("length");

            internal float Fraction;
            private int _frames;

            private void LateUpdate()
            {
                // The frame counter caps the attempts at 20 LateUpdate calls, after which the
                // component removes itself whether or not anything was moved.
                if (SourceType == null || ClipProp == null || TimeProp == null || Length == null || ++_frames > 20)
                {
                    Destroy(this);
                    return;
                }
                bool applied = false;
                UnityEngine.Component[] sources = GetComponentsInChildren(SourceType, true);
                for (int i = 0; i < sources.Length; i++)
                {
                    object clip = ClipProp.GetValue(sources[i], null);
                    // Only sources that have a clip and are playing are moved; if isPlaying could
                    // not be found, having a clip is enough. Sources that have not started yet are
                    // left for a later frame.
                    if (clip != null && (Playing == null || (bool)Playing.GetValue(sources[i], null)))
                    {
                        // Playback jumps to clip length times Fraction. For example, a 2 s clip
                        // with Fraction 0.55 continues from 1.1 s.
                        TimeProp.SetValue(sources[i], (float)Length.GetValue(clip, null) * Fraction, null);
                        applied = true;
                    }
                }
                // The component removes itself after the first frame in which any source was
                // moved, so later frames don't keep resetting the playback time.
                if (applied)
                {
                    Destroy(this);
                }
            }
        }

        private static bool PlayLocal(string name, Vector3 at)
        {
            // An empty name, "none", or no ZNetScene returns false and spawns nothing.
            if (string.IsNullOrEmpty(name) || name == "none" || ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                Debug.LogWarning("[PRIRONOR.Magic] Sound prefab not found: " + name);
                return false;
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            float tail = _tail != null ? _tail.Value : 0f;
            // At 0.01 or below, no SoundTail is added and the clip plays from its start.
            if (tail > 0.01f)
            {
                copy.AddComponent<SoundTail>().Fraction = tail;
            }
            return true;
        }
    }
}
