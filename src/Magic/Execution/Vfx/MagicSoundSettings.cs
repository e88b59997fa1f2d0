/*
 * Holds the BepInEx config entries for magic sounds and exposes them through getters that fall
 * back to built-in values while the entries are unbound. Most fallbacks match the defaults Bind
 * registers, but RunicChant reads false until bound while its entry defaults to true. Shot maps a
 * projectile prefab name to the shot kind MagicShotAudio plays.
 */
using BepInEx.Configuration;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>Execution sound mix settings.</summary>
    internal static class MagicSoundSettings
    {
        private static ConfigEntry<int> _chargeHum, _fireHum, _fireShot, _iceShot, _stoneShot, _otherShots;
        private static ConfigEntry<float> _humVolume, _stoneShotVolume, _murmurVolume;
        private static ConfigEntry<MurmurVoice> _murmur;
        private static ConfigEntry<bool> _runicChant;
        /// <summary>
        /// False until Bind runs, although the entry itself defaults to true.
        /// </summary>
        internal static bool RunicChant { get { return _runicChant != null && _runicChant.Value; } }
        internal static MurmurVoice Murmur { get { return _murmur == null ? MurmurVoice.Auto : _murmur.Value; } }
        internal static float MurmurVolume { get { return _murmurVolume == null ? 0.35f : _murmurVolume.Value; } }

        internal static int ChargeHum { get { return _chargeHum == null ? 1 : _chargeHum.Value; } }
        internal static int FireHum { get { return _fireHum == null ? 5 : _fireHum.Value; } }
        internal static float HumVolume { get { return _humVolume == null ? 1f : _humVolume.Value; } }
        internal static float StoneShotVolume { get { return _stoneShotVolume == null ? 0.6f : _stoneShotVolume.Value; } }
        /// <summary>
        /// Matches in order: the exact stone projectile name first, then any name containing fire,
        /// then ice (case-sensitive), and otherwise the OtherShots setting. For example, a name
        /// containing both fire and ice maps to FireShot.
        /// </summary>
        internal static int Shot(string prefabName)
        {
            if (prefabName == "MT_BalaPiedra") return _stoneShot == null ? 9 : _stoneShot.Value;
            if (prefabName.Contains("fire")) return _fireShot == null ? 15 : _fireShot.Value;
            if (prefabName.Contains("ice")) return _iceShot == null ? 3 : _iceShot.Value;
            return _otherShots == null ? 1 : _otherShots.Value;
        }

        /// <summary>
        /// Until this runs, every getter returns its fallback. The ranges here keep shot kinds
        /// within 0 to 15 and volumes within 0 to 2, values PlayLocal's range check accepts.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _chargeHum = config.Bind("Sound", "ChargeHum", 1,
                new ConfigDescription("Stone charge: 0 = none, 1 = spinning air.", new AcceptableValueRange<int>(0, 1)));
            _fireHum = config.Bind("Sound", "FireHum", 5,
                new ConfigDescription("Fire charge: 0 = none, 1 = roar, 2 = crackle, 3 = blowtorch, 4 = magic hum, 5 = game campfire.", new AcceptableValueRange<int>(0, 5)));
            _humVolume = config.Bind("Sound", "HumVolume", 1f,
                new ConfigDescription("Charge and generated shot volume (1 = normal).", new AcceptableValueRange<float>(0f, 2f)));
            // The four shot entries share one kind list; kind 16, the repulsion sound, can't be
            // chosen through them.
            _fireShot = config.Bind("Sound", "FireShot", 15,
                new ConfigDescription("0 = none, 1 = fire staff, 2 = whoosh, 3 = ice staff, 4 = lightning staff, 5 = flare, 6 = ice chimes, 7 = deep thump, 8 = spark, 9 = deep whoosh, 10 = short whoosh, 11 = double whoosh, 12 = pure whistle, 13 = thrown spear, 14 = troll rock, 15 = receding game campfire. The staff launch sound plays separately.", new AcceptableValueRange<int>(0, 15)));
            _iceShot = config.Bind("Sound", "IceShot", 3,
                new ConfigDescription("0 = none, 1 = fire staff, 2 = whoosh, 3 = ice staff, 4 = lightning staff, 5 = flare, 6 = ice chimes, 7 = deep thump, 8 = spark, 9 = deep whoosh, 10 = short whoosh, 11 = double whoosh, 12 = pure whistle, 13 = thrown spear, 14 = troll rock, 15 = receding game campfire. The staff launch sound plays separately.", new AcceptableValueRange<int>(0, 15)));
            _stoneShot = config.Bind("Sound", "StoneShot", 9,
                new ConfigDescription("0 = none, 1 = fire staff, 2 = whoosh, 3 = ice staff, 4 = lightning staff, 5 = flare, 6 = ice chimes, 7 = deep thump, 8 = spark, 9 = deep whoosh, 10 = short whoosh, 11 = double whoosh, 12 = pure whistle, 13 = thrown spear, 14 = troll rock, 15 = receding game campfire. The staff launch sound plays separately.", new AcceptableValueRange<int>(0, 15)));
            _otherShots = config.Bind("Sound", "OtherShots", 1,
                new ConfigDescription("0 = none, 1 = fire staff, 2 = whoosh, 3 = ice staff, 4 = lightning staff, 5 = flare, 6 = ice chimes, 7 = deep thump, 8 = spark, 9 = deep whoosh, 10 = short whoosh, 11 = double whoosh, 12 = pure whistle, 13 = thrown spear, 14 = troll rock, 15 = receding game campfire. The staff launch sound plays separately.", new AcceptableValueRange<int>(0, 15)));
            _stoneShotVolume = config.Bind("Sound", "StoneShotVolume", 0.6f,
                new ConfigDescription("Stone shot volume (1 = like the other generated shots).", new AcceptableValueRange<float>(0f, 2f)));
            // Bound with a plain string description, so no value range is attached to this bool.
            _runicChant = config.Bind("Sound", "RunicChant", true,
                "Use the recorded runic chant, growing with spell charge. "
                + "Set false to restore the original synthesized murmur on the next cast. "
                + "ChantMurmur Off still silences both; Male/Female apply to the original murmur only.");
            // Stored under the Interface section, unlike the other sound entries.
            _murmur = config.Bind("Interface", "ChantMurmur", MurmurVoice.Auto,
                "Murmur while chanting or sustaining (other players' too): Auto = male or female voice by the character's body; Male / Female = always that one; Off = no murmur.");
            // Limited to 0 to 1, a narrower range than the 0 to 2 of the other volume settings.
            _murmurVolume = config.Bind("Interface", "MurmurVolume", 0.35f,
                new ConfigDescription("Chanting murmur volume (0-1).", new AcceptableValueRange<float>(0f, 1f)));
        }
    }
}
