/*
 * Drives the host fixture's command runner with key presses, clicks, waits and screen dumps. It
 * checks the map plugin's keys, large-map panel, follow list, compass band, minimap enemy dots and
 * focus hiding, asserting on the returned log text and on the minimap's live pin list. Every test
 * starts from Clean, which the constructor calls, so the shared host returns to the small map, the
 * player at Home, the mouse at the origin and no pins with the test prefixes. Key bindings are set
 * only for one press through Press, so no binding stays active for a later command or test.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Map;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MT.Tests
{
    /// <summary>
    /// Sharing the host collection makes xUnit run these tests one after another against one game
    /// host, never in parallel.
    /// </summary>
    [Collection("host")]
    public sealed class MapTests
    {
        /// <summary>
        /// The shared host: Run feeds it commands and returns the log they produced, and Home is
        /// the position the player is reset to.
        /// </summary>
        private readonly HostFixture _f;

        public MapTests(HostFixture fixture)
        {
            _f = fixture;
            // xUnit builds a new instance for each test method, so this reset runs before every
            // test.
            Clean();
        }

        /// <summary>
        /// Reads the minimap's private m_pins list through Harmony's field accessor; it is the
        /// map's own list, so pins added or removed later show through it.
        /// </summary>
        private static List<Minimap.PinData> Pins => AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins")(Minimap.instance);

        /// <summary>Small map, nothing followed, no pin of these tests left, the player at the origin.</summary>
        private void Clean()
        {
            // SetMapMode runs only while the map is open.
            if (Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Player.m_localPlayer.transform.position = _f.Home;
            Input.mousePosition = Vector3.zero;
            // Presses the unfollow-all key so no followed point carries over; the message it logs
            // is discarded.
            Press(MapPlugin.TeclaDejarDeSeguir, KeyCode.F9);
            // ToArray copies the matches first, because RemovePin changes the list being
            // enumerated; only mapa_ and Test pins go, and the world's other pins stay.
            foreach (var pin in Pins.Where(p => p.m_name.StartsWith("mapa_") || p.m_name.StartsWith("Test")).ToArray())
                Minimap.instance.RemovePin(pin);
        }

        /// <summary>
        /// Binds the entry to the key just long enough for one press, then sets it to KeyCode.None
        /// so it cannot fire in a later command; returns that press's log.
        /// </summary>
        private string Press(BepInEx.Configuration.ConfigEntry<KeyCode> entry, KeyCode key)
        {
            entry.Value = key;
            string log = _f.Run("key " + key);
            entry.Value = KeyCode.None;
            return log;
        }

        /// <summary>
        /// Pins sit at y = 0; Icon3 is the default because it is the type the pin-here key creates,
        /// as PinHereAndUnfollowAllKeys checks.
        /// </summary>
        private Minimap.PinData Pin(float x, float z, string name, Minimap.PinType type = Minimap.PinType.Icon3) =>
            Minimap.instance.AddPin(new Vector3(x, 0f, z), type, name, true, false);

        [Fact]
        public void CompassKeyShowsAndHidesTheHeadingBand()
        {
            // Two presses of the same key toggle the band: the first must put the 0° heading on
            // screen and the second must take it off.
            string on = Press(MapPlugin.TeclaBrujula, KeyCode.F7) + _f.Run("screen");
            string off = Press(MapPlugin.TeclaBrujula, KeyCode.F7) + _f.Run("screen");
            Assert.Contains("[Message TopLeft] mapa_msg_brujula_on", on);
            Assert.Contains("screen: 0°", on);
            Assert.Contains("[Message TopLeft] mapa_msg_brujula_off", off);
            Assert.DoesNotContain("screen: 0°", off);
        }

        [Fact]
        public void CtrlClickOnTheMapSetsADestinationDroppedOnArrival()
        {
            Input.mousePosition = new Vector3(300f, 540f);
            // Opens the map, Ctrl-clicks at (300, 540) and closes the map again; a mapa_destino
            // pin and a follow key in the player's custom data must be left behind.
            string set = _f.Run("key M", "hold LeftControl", "key Mouse0", "release LeftControl", "key M");
            Minimap.PinData destination = Pins.Single(p => p.m_name == "mapa_destino");
            Assert.Matches(@"\[Message TopLeft\] Destination mapa_destino: [\d.]+ k?m mapa_dir_\d", set);
            // Followed points are stored on the player as custom data keys with the
            // MT_Mapa_Seguir_ prefix.
            Assert.Contains(Player.m_localPlayer.m_customData.Keys, k => k.StartsWith("MT_Mapa_Seguir_"));

            // Putting the player on the pin and waiting a second lets the arrival check run: it
            // must announce arrival and remove the pin.
            Player.m_localPlayer.transform.position = destination.m_pos;
            Assert.Contains("[Message Center] You reached mapa_destino", _f.Run("wait 1"));
            Assert.DoesNotContain(destination, Pins);
        }

        [Fact]
        public void PinHereAndUnfollowAllKeys()
        {
            string log = Press(MapPlugin.TeclaMarcarAqui, KeyCode.F10) + _f.Run("key M", "click mapa_seguir", "key M")
                + Press(MapPlugin.TeclaDejarDeSeguir, KeyCode.F9);
            // The pin-here key drops an Icon3 pin at the player's own position, which Clean set to
            // Home.
            Assert.Contains(Pins, p => p.m_type == Minimap.PinType.Icon3 && p.m_name == "mapa_nombre_marca" && p.m_pos == _f.Home);
            Assert.Contains("Pinned mapa_nombre_marca", log);
            Assert.Matches(@"Following .+: [\d.]+ k?m mapa_dir_\d", log);
            Assert.Contains("mapa_msg_dejar_todo", log);
        }

        [Fact]
        public void FollowedPointGetsAWorldMarker()
        {
            // A pin 60 m from the origin; following it must put its name and a whole-metre
            // distance on screen.
            Pin(0f, 60f, "TestMarker");
            string log = _f.Run("key M", "click mapa_seguir", "key M", "screen");
            Assert.Contains("screen: TestMarker", log);
            Assert.Matches(@"screen: \d+ m", log);
        }

        [Fact]
        public void LargeMapPanelListsSearchesAndFolds()
        {
            Pin(10f, 0f, "TestAlpha");
            Pin(20f, 0f, "TestBeta", Minimap.PinType.Boss);
            // The panel's rows are whole lines; the map's own pin labels ("TestBeta (20, 0)") stand beside them.
            string[] all = _f.Run("key M", "screen").Split('\n');
            // Types into the panel's search and waits 0.4 s before reading the screen; only
            // TestAlpha may still match.
            string[] found = _f.Run("type alpha", "wait 0.4", "screen").Split('\n');
            // Clicking « folds the panel down to its header line.
            string folded = _f.Run("click «", "screen");
            // Unfolds and closes the panel again, so PanelPlegado ends false and the folded state
            // does not reach later tests.
            _f.Run("click mapa_desplegar", "click ×");
            Assert.Contains("screen: TestAlpha", all);
            Assert.Contains("screen: TestBeta", all);
            Assert.Contains("screen: TestAlpha", found);
            Assert.DoesNotContain("screen: TestBeta", found);
            Assert.Contains("screen: « mapa_desplegar", folded);
            // Whole lines are compared, so the map's own label, which also contains the name, does
            // not count.
            Assert.DoesNotContain("screen: TestAlpha", folded.Split('\n'));
            Assert.False(MapPlugin.PanelPlegado.Value);
        }

        [Fact]
        public void RoundMinimapShowsSeenEnemiesAsRedDots()
        {
            // Console spawning needs cheats; the earlier flag is restored right after the spawn.
            bool cheat = Terminal.m_cheat;
            Terminal.m_cheat = true;
            _f.Run("spawn Skeleton", "wait 0.6");
            Terminal.m_cheat = cheat;
            // Read before the skeletons are destroyed: a RawImage of exactly this colour counts as
            // an enemy dot.
            bool red = Object.FindObjectsOfType<RawImage>().Any(i => i.color == new Color(1f, 0.42f, 0.36f));
            foreach (Character c in Character.GetAllCharacters().Where(c => c.name.StartsWith("Skeleton")).ToArray())
                ZNetScene.instance.Destroy(c.gameObject);
            Assert.Equal("MT_Giro", Minimap.instance.m_mapImageSmall.transform.parent.name);
            Assert.True(red);
        }

        [Fact]
        public void ModalFocusHidesTheMinimap()
        {
            // Acquiring focus for a window makes it modal; the using block releases it, and each
            // 0.1 s wait lets the minimap react.
            Assert.True(MTFoundationPlugin.TryGetFocus(out IFocusService focus));
            CanvasGroup group;
            using (focus.Acquire(new Window()))
            {
                _f.Run("wait 0.1");
                group = Minimap.instance.m_smallRoot.GetComponent<CanvasGroup>();
                Assert.Equal(0f, group.alpha);
            }
            _f.Run("wait 0.1");
            Assert.Equal(1f, group.alpha);
        }

        /// <summary>
        /// Ignores close requests; it only serves as the owner of the focus.
        /// </summary>
        private sealed class Window : IModWindow { public void Close(FocusCloseReason reason) { } }

        [Fact]
        public void MapInputGuardsKeepThePanelsInputFromTheGame()
        {
            // The pin lies at the origin, under the screen-centre cursor set next.
            Minimap.PinData pin = Pin(0f, 0f, "TestGuard");
            Input.mousePosition = new Vector3(960f, 540f);
            int count = Pins.Count;
            // Two Ctrl-clicks on the pin: the plugin must follow it while the game neither checks
            // the pin nor adds one.
            string log = _f.Run("key M", "hold LeftControl", "key Mouse0", "key Mouse0", "release LeftControl");
            Assert.Matches(@"Following TestGuard: [\d.]+ k?m mapa_dir_\d", log);
            Assert.False(pin.m_checked);
            Assert.Equal(count, Pins.Count);

            // With the cursor over the panel on the right of the screen, a scroll must leave the
            // large map's zoom unchanged.
            Input.mousePosition = new Vector3(1700f, 400f);
            _f.Run("wait 0.1");
            float zoom = Minimap.instance.m_largeZoom;
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            _f.Run("wait 0.1");
            // Cleared at once so later frames do not keep scrolling.
            Input.mouseScrollDelta = Vector2.zero;
            Assert.Equal(zoom, Minimap.instance.m_largeZoom);

            // A click in the search box gives it the keyboard: M typed there leaves the map open.
            string typed = _f.Run("click mapa_buscar", "type mm", "key M", "screen");
            // The search box still holds the keyboard, and the typed M did not close the map.
            Assert.True(Minimap.InTextInput());
            Assert.True(Minimap.IsOpen());
            Assert.Contains("screen: mm", typed.Split('\n'));
            // Clears the search so its text does not filter later tests.
            _f.Run("click ×");
        }

        [Fact]
        public void FollowingPastTheMaximumDropsTheOldest()
        {
            // A maximum of 1 makes the second follow drop the first; it is set back to 5 before
            // the assertion, so a failure does not leave it at 1.
            MapPlugin.MaxSeguidos.Value = 1;
            Pin(5f, 0f, "TestOne");
            Pin(9f, 0f, "TestTwo");
            string log = _f.Run("key M", "click mapa_seguir", "wait 0.4", "click mapa_seguir");
            MapPlugin.MaxSeguidos.Value = 5;
            Assert.Contains("Following at most 1; the oldest point was dropped.", log);
        }

        [Fact]
        public void NewTombstoneIsFollowedAutomatically()
        {
            _f.Run("wait 6");
            Pin(30f, 30f, "", Minimap.PinType.Death);
            Assert.Contains("[Message Center] mapa_msg_tumba", _f.Run("wait 0.6"));
            // Clean removes only mapa_ and Test names, and this Death pin has an empty name, so it
            // is removed here.
            foreach (var pin in Pins.Where(p => p.m_type == Minimap.PinType.Death).ToArray()) Minimap.instance.RemovePin(pin);
        }

        [Fact]
        public void CenterButtonPansTheLargeMapBackToThePlayer()
        {
            // Pans the large map toward x = 500, so the view's u centre must move off 0.5 (checked
            // to 3 digits) before the centre button brings it back.
            Minimap.instance.ShowPointOnMap(new Vector3(500f, 0f, 0f));
            _f.Run("wait 0.1");
            Assert.NotEqual(0.5f, Minimap.instance.m_mapImageLarge.uvRect.center.x, 3);
            _f.Run("click mapa_centrar", "wait 0.5");
            Assert.Equal(0.5f, Minimap.instance.m_mapImageLarge.uvRect.center.x, 3);
        }

        [Fact]
        public void UnfollowAllWithNothingFollowedSaysSo()
        {
            // With Clean having unfollowed everything, the key finds nothing to drop.
            Assert.Contains("mapa_msg_ninguno", Press(MapPlugin.TeclaDejarDeSeguir, KeyCode.F9));
        }
    }
}
