// The game's part of the host: a single-player world (this machine is the server) with a local Player, the game's
// own prefabs, the "main" scene and the Jotunn relay; and the player's hands for the typed lines.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class GameWorld
    {
        public const long LocalPlayerId = 1001L;

        public static void StartWorld()
        {
            var world = new GameObject("_GameMain");
            world.AddComponent<ZNet>();
            world.AddComponent<ZNetScene>();
            // ObjectDB wakes once the game's own items are in, as in the game, where it holds them when it wakes.
            var items = new GameObject("_GameMain/ObjectDB");
            items.SetActive(false);
            ObjectDB db = items.AddComponent<ObjectDB>();
            world.AddComponent<ZoneSystem>();
            world.AddComponent<EnvMan>();
            world.AddComponent<Game>();
            world.AddComponent<SpawnSystem>();
            var gui = new GameObject("_GameMain/GUI");
            gui.AddComponent<Hud>();
            gui.AddComponent<EnemyHud>();
            gui.AddComponent<Chat>();
            gui.AddComponent<DamageText>();
            gui.AddComponent<Menu>();
            gui.AddComponent<Console>();
            gui.AddComponent<Minimap>();
            gui.AddComponent<InventoryGui>();
            VanillaPrefabs.Register(ZNetScene.instance, db);
            VanillaPrefabs.RegisterEyes(ZNetScene.instance, db);
            VanillaPrefabs.RegisterTrade(ZNetScene.instance, db);
            VanillaPrefabs.RegisterVillages(ZNetScene.instance, db);
            VanillaPrefabs.AddPieceParts(ZNetScene.instance);
            VanillaPrefabs.RegisterTouki(ZNetScene.instance);
            VanillaPrefabs.RegisterWeapons(ZNetScene.instance, db);
            VanillaPrefabs.RegisterArmorMk(ZNetScene.instance, db);
            VanillaPrefabs.RegisterMagic(ZNetScene.instance, db);
            VanillaPrefabs.RegisterMonsters(ZNetScene.instance);
            VanillaPrefabs.RegisterTeleport(ZNetScene.instance);
            VanillaPrefabs.RegisterSevenPowers(ZNetScene.instance, db);
            VanillaPrefabs.RegisterGuild(ZNetScene.instance, db);
            VanillaPrefabs.RegisterCompanions(ZNetScene.instance, db);
            items.SetActive(true);
            VanillaPrefabs.RegisterLocations(ZNetScene.instance, ZoneSystem.instance);
            SceneManager.LoadScene("main");
            Jotunn.Main.OnWorldStart();
            // World generation spreads the game's and the mods' locations over the map (README: the stand-in world).
            ZoneSystem.instance.GenerateLocations();

            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            Camera.main = camera;
            camera.gameObject.AddComponent<GameCamera>();
            // The player starts in the middle of the meadows, on flat land 4 m above the sea (ZoneSystem loads that ground around the player).
            var spawn = new Vector3(0f, ZoneSystem.instance.m_waterLevel + 4f, 0f);
            // The first boss's stone stands in the spawn area, 10 m behind the start (README: the stand-in world).
            Object.Instantiate(ZNetScene.instance.GetPrefab("BossStone_Eikthyr"), spawn + new Vector3(0f, 0f, -10f), Quaternion.identity);
            GameObject body = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity);
            Player player = body.GetComponent<Player>();
            Player.m_localPlayer = player;
            player.SetPlayerID(LocalPlayerId, "Tester");
            player.OnSpawned(true);
            camera.transform.position = body.transform.position + new Vector3(0f, 2f, -3f);
        }

        public static void Console(string line) => global::Console.instance.TryRunCommand(line);

        /// <summary>A chat line that starts with "/" is a command typed in the chat (an emote: /wave, /sit ...).</summary>
        public static void Chat(string line) => global::Chat.instance.TryRunCommand(line.Substring(1));

        /// <summary>The nearest active object whose name holds the text, with the component that the player would use.</summary>
        private static T Nearest<T>(string name) where T : class
        {
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            return Object.FindObjectsOfType<MonoBehaviour>()
                .Where(c => c is T && c.gameObject.name.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0 && c.gameObject != Player.m_localPlayer?.gameObject)
                .OrderBy(c => Vector3.Distance(from, c.transform.position))
                .Select(c => c as T).FirstOrDefault();
        }

        /// <summary>Use goes to what the player hovers: something to use, or else a creature.</summary>
        public static string Interact(string name, bool alt)
        {
            var target = (Component)Nearest<Interactable>(name) ?? Nearest<Character>(name);
            if (target == null) return "interact: nothing named " + name;
            bool done = Player.m_localPlayer.Interact(target.gameObject, false, alt);
            return "interact: " + target.gameObject.name + (done ? "" : " (nothing happened)");
        }

        public static string Hover(string name)
        {
            var target = Nearest<Hoverable>(name);
            return target == null ? "hover: nothing named " + name : "hover: " + target.GetHoverText();
        }

        /// <summary>The build click with the build tool in hand and the piece chosen from its table: refused without the
        /// piece's resources in the inventory; placed 2 m in front of the player, on the ground, and its resources spent.</summary>
        public static string Build(string name)
        {
            Player player = Player.m_localPlayer;
            PieceTable table = player.GetCurrentWeapon()?.m_shared.m_buildPieces;
            if (table == null) return "build: no build tool in hand";
            Piece piece = table.m_pieces.Where(p => p != null && p.name.Equals(name, System.StringComparison.OrdinalIgnoreCase)).Select(p => p.GetComponent<Piece>()).FirstOrDefault();
            if (piece == null) return "build: no " + name + " on the tool's table";
            string missing = string.Join(", ", piece.m_resources.Where(r => r.m_resItem != null && player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(1)).Select(r => r.GetAmount(1) + " " + r.m_resItem.name));
            if (missing.Length > 0) return "build: " + name + " needs " + missing;
            Vector3 at = player.transform.position + player.transform.forward * 2f;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            if (!player.PlacePiece(piece, at, Quaternion.Euler(0f, player.transform.rotation.eulerAngles.y, 0f), false)) return "build: " + name + " can't be placed there";
            player.ConsumeResources(piece.m_resources, 1);
            return "build: placed " + name;
        }

        /// <summary>The nearest creature or object whose name holds the text (null if none), and the mouse move (a degree a
        /// pixel) that turns the player's look, level, toward it.</summary>
        public static string Face(string name, out Vector2 turn)
        {
            turn = Vector2.zero;
            var target = (Component)Nearest<Character>(name) ?? Nearest<MonoBehaviour>(name);
            if (target == null) return null;
            Vector3 look = Player.m_localPlayer.GetLookDir(), to = target.transform.position - Player.m_localPlayer.transform.position;
            turn = new Vector2(Mathf.DeltaAngle(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg), -Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg);
            return target.gameObject.name;
        }

        /// <summary>What the player sees of a creature (name, level, health, what it holds and wears, status effects,
        /// tamed or not, where it stands and how far off), or of an object its name; the player's own name reads the player.</summary>
        public static string Inspect(string name)
        {
            Player me = Player.m_localPlayer;
            var c = me != null && me.GetPlayerName().Equals(name, System.StringComparison.OrdinalIgnoreCase) ? me : Nearest<Character>(name);
            if (c == null) return Nearest<Hoverable>(name) is Hoverable h ? "inspect: " + h.GetHoverName()
                : Nearest<Piece>(name) is Piece piece ? "inspect: " + Localization.instance.Localize(piece.m_name) : "inspect: nothing named " + name;
            string Names(IEnumerable<string> names) => names.Any() ? string.Join(", ", names.Select(n => Localization.instance.Localize(n))) : "nothing";
            string text = "inspect: " + c.GetHoverName() + ", level " + c.GetLevel() + ", health " + Mathf.CeilToInt(c.GetHealth()) + "/" + Mathf.CeilToInt(c.GetMaxHealth());
            if (c is Humanoid body)
            {
                var held = new[] { body.GetCurrentWeapon(), body.LeftItem }.Where(i => i != null && i != body.m_unarmedWeapon?.m_itemData).Distinct().ToList();
                text += ", holds " + Names(held.Select(i => i.m_shared.m_name)) + ", wears " + Names(body.GetInventory().GetEquippedItems().Except(held).Select(i => i.m_shared.m_name));
            }
            return text + ", status effects " + Names(c.GetSEMan().GetStatusEffects().Select(se => se.m_name.Length > 0 ? se.m_name : se.name)) + (c.IsTamed() ? ", tamed" : ", not tamed")
                + ", at " + c.transform.position.ToString("F1") + ", " + Vector3.Distance(me.transform.position, c.transform.position).ToString("F1") + " m away";
        }

        /// <summary>Text shown by uGUI and TextMeshPro components that are active in the world.</summary>
        public static IEnumerable<string> ScreenText() =>
            Object.FindObjectsOfType<TMPro.TMP_Text>().Select(t => t.text)
                .Concat(Object.FindObjectsOfType<UnityEngine.UI.Text>().Select(t => t.text))
                .Where(t => !string.IsNullOrEmpty(t));
    }
}
