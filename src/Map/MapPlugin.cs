/*
 * Boots the map mod under BepInEx: at load it records the logger and the plugin's DLL folder,
 * checks whether HUDCompass is installed, and binds every user setting into public static
 * ConfigEntry fields. Other classes read those fields while drawing; for example, Marcadores reads
 * MarcadoresActivos, MarcadoresTamano and DistanciaLlegada on every pass. Awake then attaches
 * MapaHud to the plugin's GameObject and applies the assembly's Harmony patches through
 * ModulePatches.ApplyEach, which logs a failing patch and keeps going with the rest. All the
 * static fields stay null until Awake has run, so nothing may read them before the plugin loads.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Kernel;
using UnityEngine;

namespace PRIRONOR.Map
{
    /// <summary>Configuración, arranque y reparto de los parches.</summary>
    [BepInDependency("elriren.mt.foundation", BepInDependency.DependencyFlags.SoftDependency)]
    // HUD-Compass también dibuja una brújula arriba; avisamos y nos
    // colocamos debajo de la suya en vez de montarnos encima.
    [BepInDependency(MapPlugin.HudCompass, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(Guid, "MT Map", Version)]
    public class MapPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id names the BepInEx plugin and the Harmony instance created in Awake.
        /// </summary>
        public const string Guid = "elriren.mt.map";
        public const string Version = "0.1.10";
        /// <summary>
        /// This id is used twice: as a soft dependency, so BepInEx loads HUDCompass first if it is
        /// present, and as the key looked up in Chainloader.PluginInfos when deciding
        /// ConHudCompass.
        /// </summary>
        public const string HudCompass = "neobotics.valheim_mod.hudcompass";
        /// <summary>
        /// Assigned from the plugin's Logger in Awake; it stays null until then.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>Carpeta del plugin (donde vive su DLL): ahí están los PNG.</summary>
        public static string Dir;
        /// <summary>¿Está instalado HUDCompass? Si es así, nuestra brújula se coloca debajo de la suya.</summary>
        public static bool ConHudCompass;

        // --- Aspecto ---
        public static ConfigEntry<float> Escala;

        // --- Brújula ---
        public static ConfigEntry<bool> BrujulaActiva, BrujulaGrados, BrujulaJugadores, BrujulaCamaYTumba;
        /// <summary>
        /// Where a BrujulaCampo value falls outside 90 to 360 degrees, the bound
        /// AcceptableValueRange keeps it inside that range.
        /// </summary>
        public static ConfigEntry<float> BrujulaAncho, BrujulaY, BrujulaCampo, BrujulaRadioPines, BrujulaOpacidad;
        /// <summary>
        /// KeyCode.None means no key is bound to toggle the compass.
        /// </summary>
        public static ConfigEntry<KeyCode> TeclaBrujula;

        // --- Seguimiento ---
        public static ConfigEntry<int> MaxSeguidos;
        /// <summary>
        /// Marcadores hides a followed point once it is closer than 0.6 of this value, unless the
        /// point has lost its signal. With the default of 12 m, the marker disappears inside 7.2 m
        /// and fades in between 7.2 m and 30 m (2.5 times the value).
        /// </summary>
        public static ConfigEntry<float> DistanciaLlegada;
        /// <summary>
        /// These four switches control what happens on arrival and on death: unfollowing, keeping a
        /// single destination, removing the destination pin, and auto-following the tombstone.
        /// </summary>
        public static ConfigEntry<bool> QuitarAlLlegar, DestinoUnico, BorrarDestinoAlLlegar, SeguirTumba;
        /// <summary>
        /// Held while clicking the large map. Ctrl is the default.
        /// </summary>
        public static ConfigEntry<Modificador> ModificadorClic;
        public static ConfigEntry<KeyCode> TeclaDejarDeSeguir, TeclaMarcarAqui;

        // --- Marcadores y panel ---
        public static ConfigEntry<bool> MarcadoresActivos, MarcadoresNombre, MarcadoresBorde;
        /// <summary>
        /// Marcadores clamps this again to 0.5–2 and multiplies it by Estilo.S, so the final marker
        /// scale is the global style scale times this value.
        /// </summary>
        public static ConfigEntry<float> MarcadoresTamano;
        public static ConfigEntry<bool> PanelActivo, PanelPlegado;
        public static ConfigEntry<bool> InfoCursor, LineasMapa;
        /// <summary>
        /// Right side (Derecha) is the default.
        /// </summary>
        public static ConfigEntry<Lado> PanelLado;
        // --- Minimapa ---
        public static ConfigEntry<bool> MinimapaCriaturas;
        /// <summary>
        /// Sets the radius, in meters, around the player for the creature dots. Its range is 20 to
        /// 150.
        /// </summary>
        public static ConfigEntry<float> MinimapaCriaturasRadio;
        public static ConfigEntry<bool> MinimapaFlechas;
        public static ConfigEntry<bool> MinimapaCardinales;
        public static ConfigEntry<bool> MinimapaMarco;
        public static ConfigEntry<bool> MinimapaMarcoPiedra;
        public static ConfigEntry<float> MinimapaMarcoHueco;
        /// <summary>
        /// Switches between the round minimap and the game's square one. Rotation and the round
        /// cardinal letters are separate settings.
        /// </summary>
        public static ConfigEntry<bool> MinimapaCircular;
        public static ConfigEntry<bool> MinimapaGirar;
        public static ConfigEntry<bool> MinimapaRumbosCirculo;
        public static ConfigEntry<bool> MinimapaMarcadorJugador;

        /// <summary>
        /// Order matters here: the fields are filled first, every Bind call comes next, and only
        /// after that is the HUD component added and the patches applied, so all of them find the
        /// settings already in place.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Info.Location is the path of the plugin DLL, so Dir is its folder, and the PNG
            // assets are loaded from there.
            Dir = Path.GetDirectoryName(Info.Location);
            // Checked once at load and not updated afterwards. The soft dependency on HUDCompass
            // means it has already been registered by this point if it is installed.
            ConHudCompass = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(HudCompass);

            // --- Aspecto ---
            Escala = Config.Bind("0. General", "Scale", 1f,
                new ConfigDescription("Size of the compass, markers and map panel (1 = normal).", new AcceptableValueRange<float>(0.6f, 2f)));

            // --- Brújula ---
            BrujulaActiva = Config.Bind("1. Compass", "Show", false, "Compass at the top of the screen with the cardinal points and the points you follow.");
            // The key defaults to None, so the compass can only be toggled through config until a
            // key is set.
            TeclaBrujula = Config.Bind("1. Compass", "ToggleKey", KeyCode.None, "Key to show or hide the compass. None = no key.");
            BrujulaAncho = Config.Bind("1. Compass", "Width", 640f, new ConfigDescription("Compass width in pixels (at 1080p).", new AcceptableValueRange<float>(300f, 1600f)));
            BrujulaY = Config.Bind("1. Compass", "TopOffset", 14f, new ConfigDescription("Distance from the top edge (at 1080p). With HUDCompass installed it moves down by itself so it doesn't cover it.", new AcceptableValueRange<float>(0f, 900f)));
            BrujulaCampo = Config.Bind("1. Compass", "FieldOfView", 180f, new ConfigDescription("Degrees the compass covers from one end to the other.", new AcceptableValueRange<float>(90f, 360f)));
            BrujulaGrados = Config.Bind("1. Compass", "Degrees", true, "Show the heading in degrees under the compass.");
            // A value of 0 stops nearby pins from showing, so only the points you follow appear on
            // the compass.
            BrujulaRadioPines = Config.Bind("1. Compass", "PinRadius", 300f, new ConfigDescription("Pins closer than this many meters show on the compass (small, no distance). 0 = only the ones you follow.", new AcceptableValueRange<float>(0f, 5000f)));
            BrujulaJugadores = Config.Bind("1. Compass", "Players", true, "Show other players who share their position, and their pings.");
            BrujulaCamaYTumba = Config.Bind("1. Compass", "BedAndTombstone", true, "Always show your bed (spawn point) and your tombstones, wherever they are.");
            BrujulaOpacidad = Config.Bind("1. Compass", "Opacity", 0.9f, new ConfigDescription("Compass opacity.", new AcceptableValueRange<float>(0.2f, 1f)));

            // --- Seguimiento ---
            MaxSeguidos = Config.Bind("2. Follow", "Max", 5, new ConfigDescription("How many points you can follow at once. Past that, the oldest one is unfollowed.", new AcceptableValueRange<int>(1, 10)));
            ModificadorClic = Config.Bind("2. Follow", "ClickModifier", Modificador.Ctrl,
                "Key held while clicking the large map: on a pin it follows it (or stops); on an empty spot it sets a destination.");
            // The range of 3 to 60 m also bounds the 0.6× and 2.5× thresholds that Marcadores
            // derives from this value.
            DistanciaLlegada = Config.Bind("2. Follow", "ArrivalDistance", 12f, new ConfigDescription("How many meters away counts as «you have arrived».", new AcceptableValueRange<float>(3f, 60f)));
            QuitarAlLlegar = Config.Bind("2. Follow", "UnfollowOnArrival", true, "When you reach a point, stop following it.");
            DestinoUnico = Config.Bind("2. Follow", "SingleDestination", true, "Only one destination at a time: setting a new one removes the previous one (normal pins are not touched).");
            BorrarDestinoAlLlegar = Config.Bind("2. Follow", "RemoveDestinationOnArrival", true, "When you reach a destination, remove its pin from the map.");
            SeguirTumba = Config.Bind("2. Follow", "FollowTombstoneOnDeath", true, "On death, automatically follow your tombstone to go back for your items.");
            // As with the other key settings, None leaves the action reachable only through its
            // button on the large map.
            TeclaDejarDeSeguir = Config.Bind("2. Follow", "UnfollowAllKey", KeyCode.None, "Key to stop following everything. None = no key (there is also a button on the large map).");
            TeclaMarcarAqui = Config.Bind("2. Follow", "PinHereKey", KeyCode.None, "Key to drop a pin where you are, without opening the map. None = no key (there is also a button on the large map).");

            // --- Marcadores y panel ---
            MarcadoresActivos = Config.Bind("3. Markers", "Show", true, "Floating world marker over each point you follow, with its distance.");
            MarcadoresNombre = Config.Bind("3. Markers", "Name", true, "Show the point's name under the marker.");
            // With this setting off, points that are off-screen or behind the camera get no marker
            // at all.
            MarcadoresBorde = Config.Bind("3. Markers", "EdgeArrow", true, "If the point is off-screen, an arrow at the screen edge shows which way to turn.");
            // Because of the clamp in Marcadores, a value outside 0.5 to 2 still has no effect
            // beyond those limits.
            MarcadoresTamano = Config.Bind("3. Markers", "Size", 1f, new ConfigDescription("Marker size.", new AcceptableValueRange<float>(0.5f, 2f)));

            // Panel settings follow: whether it shows, whether it starts collapsed, and which side
            // it sits on.
            PanelActivo = Config.Bind("4. Large Map", "Panel", true, "Panel listing everything on the map (search, filter, center, follow).");
            PanelPlegado = Config.Bind("4. Large Map", "PanelCollapsed", false, "The panel starts collapsed (saved automatically when you collapse or expand it).");
            PanelLado = Config.Bind("4. Large Map", "Side", Lado.Derecha, "Side of the map where the panel goes.");
            InfoCursor = Config.Bind("4. Large Map", "CursorInfo", true, "Next to the mouse: distance and direction from you, and what the click does.");
            LineasMapa = Config.Bind("4. Large Map", "Lines", true, "Dashed line from you to each point you follow.");

            // --- Minimapa (radar) ---
            MinimapaCriaturas = Config.Bind("5. Minimap", "Creatures", true, "Nearby creatures as minimap dots: red enemies only after you see them (remembered while loaded in this session), blue friendly NPCs, light animals.");
            // The creature dots use this radius.
            MinimapaCriaturasRadio = Config.Bind("5. Minimap", "CreaturesRadius", 60f, new ConfigDescription("How far (m) creatures are shown on the minimap.", new AcceptableValueRange<float>(20f, 150f)));
            MinimapaFlechas = Config.Bind("5. Minimap", "Arrows", true, "Arrows on the minimap edge toward followed points that are outside it.");
            MinimapaCardinales = Config.Bind("5. Minimap", "CardinalPoints", false, "N/E/S/W letters on the minimap edges.");
            MinimapaMarco = Config.Bind("5. Minimap", "DragonFrame", false, "Thin square wood-and-iron frame; keeps the map corners visible.");
            // Selects the stone frame image; false draws the plain thin border instead.
            MinimapaMarcoPiedra = Config.Bind("5. Minimap", "StoneFrame", true,
                "Thin stone frame around the minimap (Assets/minimapa_marco_cuadrado.png). false = the plain thin border.");
            MinimapaMarcoHueco = Config.Bind("5. Minimap", "FrameSize", 0.95f, new ConfigDescription("Se conserva por compatibilidad con configuraciones anteriores.", new AcceptableValueRange<float>(0.6f, 1.4f)));
            MinimapaCircular = Config.Bind("5. Minimap", "Round", true, "Round minimap. false = the game's square minimap.");
            // Only has an effect together with the round minimap style.
            MinimapaGirar = Config.Bind("5. Minimap", "RotateWithCamera", true, "The round minimap turns with the camera: what is in front of you is always up. false = north always up.");
            MinimapaRumbosCirculo = Config.Bind("5. Minimap", "RoundCardinals", true, "N/E/S/W (and NE/SE/SW/NW) letters around the round minimap; they turn with it.");
            MinimapaMarcadorJugador = Config.Bind("5. Minimap", "PlayerMarker", true, "Clear player position and facing direction arrow on the minimap.");

            // Unity runs the new component's Awake as soon as AddComponent is called, so this line
            // has to come after every Bind call.
            gameObject.AddComponent<MapaHud>();
            // Each patch class is applied on its own, so one failing patch is logged as an error
            // and does not stop the others from being applied.
            Aplicar(new Harmony(Guid));
            // The warning only tells the user what to do; both compasses stay active, and ours is
            // drawn below the HUDCompass one.
            if (ConHudCompass) Log.LogWarning("HUDCompass detectado: MT Mapa ya trae brújula. La nuestra se coloca debajo; si sobra una, quita HUDCompass o pon «1. Compass → Show = false».");
            Log.LogInfo("MT Map " + Version + " cargado");
        }

        /// <summary>Aplica todos los parches del ensamblado; si uno falla, lo registra y sigue con el resto.</summary>
        static void Aplicar(Harmony h) => ModulePatches.ApplyEach(h, typeof(MapPlugin).Assembly, "MT.Map", (t, e) => Log.LogError("Parche " + t.FullName + " no aplicado (el resto sí): " + e.Message));
    }
}
