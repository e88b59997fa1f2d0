// Stand-in for the game's console (Terminal, Console): registered commands run from typed lines, the game's own commands (devcommands, spawn, pos, goto, setkey, skiptime, raiseskill, god, location, emotes), printed output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    private static bool s_initialized;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    /// <summary>The emotes that a player starts by typing /NAME in chat.</summary>
    private static readonly string[] Emotes = { "wave", "sit", "challenge", "cheer", "nonono", "thumbsup", "point", "blowkiss", "bow", "cower", "cry", "despair", "flex", "comehere", "headbang", "kneel", "laugh", "roar", "shrug", "dance", "relax", "toast", "rest" };

    protected virtual void Awake() => InitTerminal();

    /// <summary>The game's own commands.</summary>
    private static void InitTerminal()
    {
        // The commands table is static and shared, so only the first Terminal's Awake registers
        // the commands; a later Console or Chat reuses them.
        if (s_initialized) return;
        s_initialized = true;
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            // This stub flips cheats for anyone with no admin check, whereas on the game's servers
            // only an admin may turn dev commands on.
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("spawn", "[prefab] [amount] [level] spawns in front of the player", args =>
        {
            Player player = Player.m_localPlayer;
            if (args.Length < 2 || player == null || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (prefab == null) { args.Context?.AddString("Missing object " + args[1]); return; }
            int amount = args.Length > 2 && int.TryParse(args[2], out int n) ? Mathf.Max(1, n) : 1;
            int level = args.Length > 3 && int.TryParse(args[3], out int l) ? l : 1;
            for (int i = 0; i < amount; i++)
            {
                Vector3 position = player.transform.position + player.transform.forward * 2f + Vector3.up + UnityEngine.Random.insideUnitSphere * (amount > 1 ? 0.5f : 0f);
                // A creature lands on its feet at once (the stand-in's characters don't fall).
                if (prefab.GetComponent<Character>() != null) position.y = ZoneSystem.instance.GetGroundHeight(position);
                GameObject spawned = Instantiate(prefab, position, Quaternion.Euler(0f, player.transform.rotation.eulerAngles.y, 0f));
                if (level > 1) spawned.GetComponent<Character>()?.SetLevel(level);
            }
            args.Context?.AddString("Spawning object " + args[1]);
        }, true);
        new ConsoleCommand("pos", "prints the player's position", args =>
        {
            if (Player.m_localPlayer != null) args.Context?.AddString("Player position (X,Y,Z): " + Player.m_localPlayer.transform.position.ToString("F0"));
        });
        new ConsoleCommand("goto", "[x] [z] teleports the player there, on the ground", args =>
        {
            Player player = Player.m_localPlayer;
            if (args.Length < 3 || !Number(args[1], out float x) || !Number(args[2], out float z)) { args.Context?.AddString("Syntax: goto [x] [z]"); return; }
            if (player == null) return;
            var to = new Vector3(x, 0f, z);
            to.y = ZoneSystem.instance.GetGroundHeight(to, out float ground) ? ground : WorldGenerator.instance.GetHeight(x, z);
            player.TeleportTo(to, player.transform.rotation, true);
        }, true);
        new ConsoleCommand("setkey", "[key] sets a global key", args =>
        {
            if (args.Length < 2) { args.Context?.AddString("Syntax: setkey [key]"); return; }
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context?.AddString("Setting global key " + args[1]);
        }, true);
        new ConsoleCommand("resetkeys", "removes every global key", args =>
        {
            ZoneSystem.instance.ResetGlobalKeys();
            args.Context?.AddString("Global keys cleared");
        }, true);
        new ConsoleCommand("skiptime", "[seconds] moves the world clock forward", args =>
        {
            if (args.Length < 2 || !Number(args[1], out float seconds)) { args.Context?.AddString("Syntax: skiptime [seconds]"); return; }
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
            args.Context?.AddString("Skipping " + seconds + "s, day " + EnvMan.instance.GetDay());
        }, true);
        new ConsoleCommand("raiseskill", "[skill] [amount] raises a skill", args =>
        {
            if (args.Length < 3 || !Number(args[2], out float amount)) { args.Context?.AddString("Syntax: raiseskill [skill] [amount]"); return; }
            Player.m_localPlayer?.GetSkills().CheatRaiseSkill(args[1], amount);
        }, true);
        new ConsoleCommand("god", "the player takes no damage (on or off)", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.SetGodMode(!player.InGodMode());
            args.Context?.AddString("God mode: " + player.InGodMode());
        }, true);
        new ConsoleCommand("location", "[name] places a location at the player", args =>
        {
            Player player = Player.m_localPlayer;
            if (args.Length < 2) { args.Context?.AddString("Syntax: location [name]"); return; }
            ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(args[1]);
            if (location == null) { args.Context?.AddString("Missing location " + args[1]); return; }
            if (player == null) return;
            ZoneSystem.instance.SpawnLocation(location, player.transform.position, Quaternion.identity);
            args.Context?.AddString("Spawning location " + args[1]);
        }, true);
        foreach (string emote in Emotes)
            new ConsoleCommand(emote, "emote: " + emote, args => Player.m_localPlayer?.StartEmote(emote));
    }

    private static bool Number(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (!commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command " + args[0]);
            return;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            AddString("Command " + args[0] + " needs devcommands");
            return;
        }
        command.RunAction(args);
    }

    /// <summary>
    /// Unless a subclass overrides it, output goes only to the Unity log with a "[Console]" prefix,
    /// unlike the game's console, which shows the line in its own window.
    /// </summary>
    public virtual void AddString(string text) => Debug.Log("[Console] " + text);
}

public partial class Console : Terminal
{
    public static Console instance;
    private bool m_visible;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Print(string text) => AddString(text);
}
