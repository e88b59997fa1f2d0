/*
 * Drives the blueprint feature end to end through the shared host fixture: tests press keys and
 * click named controls with scripted command strings, then read the text the fixture returns, the
 * files in the blueprint folder, or the network objects of the pieces that were placed. Each test
 * starts from a reset fixture and a snapshot of the pieces already in the scene. Dispose closes
 * the window if it is open and destroys every piece not in that snapshot, so a test can spawn or
 * place pieces without leaving them for the next one. The service tests skip the window and call
 * the foundation plugin's world construction service directly, then check its results and
 * receipts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Construction;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Blueprints: the F7 library window (capture, save, copy, browse, place) and the construction provider.</summary>
    [Collection("host")]
    public sealed class BlueprintsTests : IDisposable
    {
        private readonly HostFixture _fixture;
        /// <summary>
        /// Pieces that already stood when the test began; any piece outside this set was made by
        /// the test, so Dispose destroys it and Placed counts it.
        /// </summary>
        private readonly HashSet<Piece> _before;
        /// <summary>
        /// Blueprint files sit here as name.blueprint; tests read and write them by name, so
        /// SaveCapture draws a fresh name for every run.
        /// </summary>
        private static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "PRIRONOR", "planos");

        public BlueprintsTests(HostFixture fixture)
        {
            fixture.Reset();
            _fixture = fixture;
            // The game's pieces as the lead's world start is to give them (WearNTear and a mesh).
            VanillaPrefabs.AddPieceParts(ZNetScene.instance);
            // The snapshot is taken last, after the reset and the added piece parts, so everything
            // the setup put in the scene counts as already there.
            _before = new HashSet<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());
        }

        /// <summary>Closes the window and removes the pieces that the test spawned or placed.</summary>
        public void Dispose()
        {
            // F7 toggles the window, so it is pressed only while the window is open; pressing it
            // otherwise would open the window for the next test.
            if (Open()) _fixture.Run("key F7");
            foreach (Piece piece in UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => !_before.Contains(p)))
                ZNetScene.instance.Destroy(piece.gameObject);
            // Lets the destroys take effect before the next test takes its own snapshot.
            _fixture.Run("wait 0.1");
        }

        /// <summary>
        /// The window counts as open when the screen text lists its window_drag control.
        /// </summary>
        private bool Open() => _fixture.Run("screen").Contains(" window_drag");

        private void Cheats(bool on)
        {
            // devcommands flips the cheat state, so it runs only when the current state differs
            // from the one wanted; running it every time would turn off a state that is already
            // right.
            if (Terminal.m_cheat != on) _fixture.Run("devcommands");
        }

        /// <summary>Spawns a floor and a beam by the player, opens the window, reviews the capture and saves it under a new name.</summary>
        private string SaveCapture(params string[] before)
        {
            // The first 8 of the 32 hex digits of a new Guid, so each saved file gets a distinct
            // name such as bp3f9a1c2e.
            string name = "bp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Cheats(true);
            // The two spawned pieces are what the capture picks up; the wait gives them time to
            // stand before F7 opens the window and review begins.
            _fixture.Run("spawn stone_floor_2x2", "spawn wood_beam", "wait 0.2", "key F7", "click review");
            // Optional steps run between review and save, such as picking a target.
            _fixture.Run(before);
            _fixture.Run("type " + name, "click save");
            return name;
        }

        [Fact]
        public void F7OpensTheWindowOnlyOnTheServerWithDevcommands()
        {
            Cheats(false);
            _fixture.Run("key F7");
            Assert.False(Open());
            Cheats(true);
            _fixture.Run("key F7");
            Assert.True(Open());
            // Turning cheats off closes a window that is already open, as well as keeping F7 from
            // opening it.
            Cheats(false);
            Assert.False(Open());
        }

        [Fact]
        public void ReviewedCaptureIsSavedAsABlueprintFile()
        {
            string name = SaveCapture();
            // The piece lines in the file start with the prefab id and a semicolon.
            string text = File.ReadAllText(Path.Combine(Folder, name + ".blueprint"));
            Assert.Contains("stone_floor_2x2;", text);
            Assert.Contains("wood_beam;", text);
            Assert.Contains("screen: blueprint_saved", _fixture.Run("screen"));
        }

        [Fact]
        public void CopyOfTheSelectedBlueprintIsSavedBesideIt()
        {
            string name = SaveCapture();
            _fixture.Run("click copy");
            // Takes the first semicolon field of each line after the first, so the copy and the
            // source are compared piece by piece, in order.
            Func<string, IEnumerable<string>> prefabs = file => File.ReadAllLines(Path.Combine(Folder, file + ".blueprint")).Select(l => l.Split(';')[0]).Skip(1);
            Assert.Equal(prefabs(name), prefabs(name + "_copy"));
        }

        [Fact]
        public void LibraryListsTheIncludedCatalogsApartFromTheLocalOnes()
        {
            Cheats(true);
            _fixture.Run("key F7", "click library");
            // The included catalog lists puesto_guardia with two pieces; the local tab must not
            // show it.
            Assert.Contains("screen: puesto_guardia · 2 pieces", _fixture.Run("click included", "screen"));
            Assert.DoesNotContain("puesto_guardia", _fixture.Run("click mine", "screen"));
        }

        [Fact]
        public void ClickedGroundSetsTheOriginAndTheSecondPlaceClickBuildsThere()
        {
            Vector3 target = Player.m_localPlayer.transform.position + new Vector3(20f, 0f, 20f);
            Transform camera = Camera.main.transform;
            Vector3 position = camera.position; Quaternion rotation = camera.rotation;
            Cheats(true);
            _fixture.Run("key F7", "click library", "click included", "click puesto");
            try
            {
                // The camera is set 60 m above the target, looking straight down, with the mouse
                // at the centre of the screen, so the click's ray meets the ground at the target.
                camera.SetPositionAndRotation(target + Vector3.up * 60f, Quaternion.Euler(90f, 0f, 0f));
                Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                _fixture.Run("key Mouse0");
            }
            finally { camera.SetPositionAndRotation(position, rotation); Input.mousePosition = Vector3.zero; }
            // Rotate and then place only asks for confirmation; the empty Placed check that
            // follows shows nothing is built before confirm.
            Assert.Contains("screen: confirm_hint", _fixture.Run("click rotate", "click place", "screen"));
            Assert.Empty(Placed());
            Assert.Contains("screen: blueprint_complete", _fixture.Run("click confirm", "wait 1", "screen"));
            List<ZDO> placed = Placed();
            // At least the blueprint's two pieces.
            Assert.True(placed.Count >= 2);
            // Each piece lies within 4 m of the clicked point, measured at the height of the
            // fixture's home.
            Assert.All(placed, zdo => Assert.InRange((zdo.GetPosition() - new Vector3(target.x, _fixture.Home.y, target.z)).magnitude, 0f, 4f));
            // One rotate click adds 22.5 degrees to the yaw stored on each piece, measured against
            // the player's facing and checked to three decimals.
            Assert.All(placed, zdo => Assert.Equal(22.5f, zdo.GetFloat("mt_blueprint_yaw_v2") - Player.m_localPlayer.transform.eulerAngles.y, 3));
        }

        [Fact]
        public void SurveyCameraOrbitsTheOriginAndGivesTheViewBack()
        {
            Transform camera = Camera.main.transform;
            // The main camera's controller, as the lead's world start is to give it.
            if (GameCamera.instance == null) camera.gameObject.AddComponent<GameCamera>();
            Vector3 position = camera.position;
            Cheats(true);
            _fixture.Run("key F7", "click camera");
            // The survey camera orbits at 33 m from the player; the precision of 2 means the
            // distance must round to 33.00.
            Assert.Equal(33f, Vector3.Distance(camera.position, Player.m_localPlayer.transform.position), 2);
            Assert.False(GameCamera.instance.enabled);
            _fixture.Run("click camera_exit");
            // On exit the camera returns to its exact earlier position and the game camera's
            // controller is enabled again.
            Assert.Equal(position, camera.position);
            Assert.True(GameCamera.instance.enabled);
        }

        /// <summary>
        /// The pieces made during the test whose ZDO holds an mt_blueprint_operation_v2 value
        /// starting with developer:, which excludes pieces that only stand in the scene.
        /// </summary>
        private List<ZDO> Placed() => UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => !_before.Contains(p))
            .Select(p => p.GetComponent<ZNetView>().GetZDO()).Where(z => z.GetString("mt_blueprint_operation_v2").StartsWith("developer:")).ToList();

        [Fact]
        public void SavedBlueprintsAreTheLocalCatalogOfThePlugin()
        {
            Assert.True(MTFoundationPlugin.TryGetWorldConstruction(out IWorldConstructionService service));
            Directory.CreateDirectory(Folder);
            var pieces = new List<BlueprintPiece> { new BlueprintPiece { PrefabId = "wood_beam", Category = "Misc", Rw = 1f, Sx = 1f, Sy = 1f, Sz = 1f } };
            // Writes a one-piece blueprint straight into the folder; the service must list it in
            // the blueprints.local catalog with id local_beam and a piece count of 1.
            File.WriteAllText(Path.Combine(Folder, "local_beam.blueprint"), BlueprintRules.Write(pieces, "local_beam", "test"));
            Assert.Contains(service.GetBlueprints("blueprints.local"), d => d.Id == "local_beam" && d.PieceCount == 1);
        }

        [Fact]
        public void QueuedPlacementIsIdempotentByItsReceipts()
        {
            Assert.True(MTFoundationPlugin.TryGetWorldConstruction(out IWorldConstructionService service));
            var pieces = new List<BlueprintPiece>
            {
                new BlueprintPiece { PrefabId = "stone_floor_2x2", Category = "Misc", Rw = 1f, Sx = 1f, Sy = 1f, Sz = 1f },
                new BlueprintPiece { PrefabId = "wood_beam", Category = "Misc", Px = 2f, Rw = 1f, Sx = 1f, Sy = 1f, Sz = 1f },
            };
            var blueprint = new BlueprintDefinition("test/pair", "pair", pieces);
            // A fresh operation id for each run; both queue calls below pass the same options, and
            // so the same id.
            var options = new ConstructionPlacementOptions { OperationId = "test:" + Guid.NewGuid().ToString("N"), AutoFoundation = false, FillTerrain = false };
            Vector3 origin = Player.m_localPlayer.transform.position + new Vector3(-20f, 0f, 20f);
            ConstructionPlacementResult first = null, second = null;
            Assert.True(service.TryQueuePlacement(blueprint, origin, 0f, options, r => first = r, out string reason), reason);
            // The placement runs over frames; this wait lets it finish and call back before first
            // is read.
            _fixture.Run("wait 0.5");
            Assert.True(first.Success, first.Reason);
            // A second queue with the same operation id succeeds and reports the very same spawned
            // pieces, so the receipts keep the blueprint from being built twice.
            Assert.True(service.TryQueuePlacement(blueprint, origin, 0f, options, r => second = r, out reason), reason);
            Assert.True(second.Success);
            Assert.Equal(first.SpawnedPieces, second.SpawnedPieces);
        }

        [Fact]
        public void APlacementCutShortByDisablingThePluginStillReportsItsEnd()
        {
            Assert.True(MTFoundationPlugin.TryGetWorldConstruction(out IWorldConstructionService service));
            // Thirteen beams 2 m apart, with x from 0 to 24, so the placement is still running
            // when the plugin is disabled.
            var pieces = Enumerable.Range(0, 13).Select(i => new BlueprintPiece { PrefabId = "wood_beam", Category = "Misc", Px = 2f * i, Rw = 1f, Sx = 1f, Sy = 1f, Sz = 1f }).ToList();
            var options = new ConstructionPlacementOptions { OperationId = "test:" + Guid.NewGuid().ToString("N"), AutoFoundation = false, FillTerrain = false };
            ConstructionPlacementResult result = null;
            Assert.True(service.TryQueuePlacement(new BlueprintDefinition("test/row", "row", pieces), Player.m_localPlayer.transform.position + new Vector3(-20f, 0f, -20f), 0f, options, r => result = r, out string reason), reason);
            var plugin = (Behaviour)BepInEx.Bootstrap.Chainloader.PluginInfos[PRIRONOR.Blueprints.Kernel.MTBlueprintsPlugin.Guid].Instance;
            // Disabling and re-enabling the plugin with no frame in between must already have
            // called the callback with Success false.
            plugin.enabled = false;
            plugin.enabled = true;
            Assert.NotNull(result);
            Assert.False(result.Success);
        }

        [Fact]
        public void VillageBlueprintWithoutAHearthIsRefused()
        {
            // A capture of a floor and a beam has no hearth, so choosing the village target is
            // refused and nothing is written to the aldeas subfolder.
            string name = SaveCapture("click target_village");
            Assert.Contains("screen: village_hearth_required", _fixture.Run("screen"));
            Assert.False(File.Exists(Path.Combine(Folder, "aldeas", name + ".blueprint")));
        }
    }
}
