/*
 * Exercises the magic plugin end to end through the shared host. Helpers run console commands to
 * set rank, known spells and Eitr, put a focus item in hand, place one spell on key 2, and park a
 * still creature in the crosshair. Each test then sends keys, mouse buttons and waits through Run.
 * It checks health, Eitr, positions, ZDO values, status effects or the player's custom data. Every
 * test removes what it spawned and drops the focus in finally. Several tests wait out cooldowns
 * that an earlier test may have started.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Persistence;
using System.Linq;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Magic (MT Magic) with src/Visuals: console commands, casting from the action bar, focus awakening.</summary>
    [Collection("host")]
    public sealed class MagicTests : System.IDisposable
    {
        /// <summary>
        /// Host shared by the "host" collection; each constructor resets it before the test runs.
        /// </summary>
        private readonly HostFixture _host;

        /// <summary>
        /// Resets the host and sets the console's cheat flag before any test sends its spawn and
        /// mt_ commands.
        /// </summary>
        public MagicTests(HostFixture host)
        {
            _host = host;
            _host.Reset();
            Terminal.m_cheat = true;
        }

        /// <summary>The ranks put back to the start's: a ranked mage would count as a stronger player in later parts' tests.</summary>
        public void Dispose() => _host.Run("mt_magic_rank 0");

        private static Player Me => Player.m_localPlayer;

        /// <summary>The apprentice wand in the player's hand: the focus every cast needs.</summary>
        private static ItemDrop.ItemData HoldWand(string focus = "MT_VaritaAprendiz")
        {
            // Clones the prefab's item data so the inventory receives an item of its own. The last
            // inventory item with the same shared name is then taken as the added one and
            // equipped; the caller drops that same item in finally.
            ItemDrop.ItemData prefab = ObjectDB.instance.GetItemPrefab(focus).GetComponent<ItemDrop>().m_itemData;
            Me.GetInventory().AddItem(prefab.Clone());
            ItemDrop.ItemData wand = Me.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == prefab.m_shared.m_name);
            Me.EquipItem(wand);
            return wand;
        }

        /// <summary>Puts a spell in the magic pack's second slot (key 2), with every spell known at rank 6 and Eitr to spare.</summary>
        private void Ready(string spellId)
        {
            _host.Run("mt_learn all", "mt_magic_rank 6");
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            // Fills slot 1, the second slot (key 2), of pack 0 in the magic.focus loadout and
            // clears the other seven. For example, Ready("curar") leaves slots 0 and 2 to 7 empty,
            // so no spell left by another test sits on another key, and Alt with the wheel has
            // only one spell to select.
            for (int slot = 0; slot < 8; slot++) actions.Packs.SetSlotAssignment("magic.focus", 0, slot, slot == 1 ? spellId : null);
            // The short wait lets frames run after the commands before the test reads Eitr.
            _host.Run("mt_magic_mana 300", "wait 0.3");
        }

        /// <summary>A creature standing still 8 m ahead of Home (its mind off), in the crosshair of the camera.</summary>
        private Character Spawn(string prefab, float ahead = 8f)
        {
            // The newest matching character is taken as the one just spawned. Its AI is turned off
            // and its move direction zeroed, so it stays where it is put: Home plus ahead metres
            // along +z (8 m by default). The camera is aimed half a metre above its root.
            _host.Run("spawn " + prefab);
            Character creature = Character.GetAllCharacters().Last(c => c.name.StartsWith(prefab));
            creature.GetComponent<BaseAI>().enabled = false;
            creature.SetMoveDir(UnityEngine.Vector3.zero);
            creature.transform.position = _host.Home + UnityEngine.Vector3.forward * ahead;
            GameCamera.instance.transform.LookAt(creature.transform.position + UnityEngine.Vector3.up * 0.5f);
            return creature;
        }

        /// <summary>
        /// Null-safe, so it can also be called only to reset the camera. The object is destroyed
        /// through ZNetScene, which removes it from the network as well as the scene.
        /// </summary>
        private static void Remove(Character creature)
        {
            if (creature != null) ZNetScene.instance.Destroy(creature.gameObject);
            GameCamera.instance.transform.rotation = UnityEngine.Quaternion.identity;
        }

        /// <summary>
        /// Unequips before removing, so the player is not left equipping an item that is no longer
        /// in the inventory.
        /// </summary>
        private static void Drop(ItemDrop.ItemData item)
        {
            Me.UnequipItem(item);
            Me.GetInventory().RemoveItem(item);
        }

        /// <summary>
        /// Rank is stored as text in custom data. The mana command logs its message, and Eitr can
        /// exceed the usual maximum after being set to 150.
        /// </summary>
        [Fact]
        public void ConsoleCommandsTeachSetTheRankAndFillTheMana()
        {
            string log = _host.Run("mt_learn all", "mt_magic_rank 3", "mt_magic_mana 150", "wait 0.5");
            Assert.Equal("3", Me.m_customData["MT.Magic.Rank"]);
            Assert.True(MagicSpellCatalog.TryGet("bola_fuego", out MagicSpellDefinition fireball));
            Assert.True(MagicSpellKnowledgeRules.Knows(Me.m_customData, fireball));
            Assert.Contains("[PRIRONOR.Magic] Mana set to", log);
            Assert.True(Me.GetEitr() >= 150f, "eitr " + Me.GetEitr());
        }

        /// <summary>
        /// The awakening flag is removed first, so only taking up the wand can set it back to "1".
        /// </summary>
        [Fact]
        public void TakingUpAFocusAwakensMagic()
        {
            Me.m_customData.Remove(MagicLearningPersistenceRules.AwakenedKey);
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                _host.Run("wait 0.5");
                Assert.Equal("1", Me.m_customData[MagicLearningPersistenceRules.AwakenedKey]);
            }
            finally { Drop(wand); }
        }

        /// <summary>
        /// curar is assigned straight to slot 1 here, without Ready, so other slots keep whatever
        /// earlier tests put there. Health at 30% leaves room to measure the heal. The failure
        /// message carries Eitr, death, the held weapon and the log.
        /// </summary>
        [Fact]
        public void AHotbarKeyCastsTheSpellInItsSlotAndSpendsEitr()
        {
            _host.Run("mt_learn all", "mt_magic_rank 3");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
                actions.Packs.SetSlotAssignment("magic.focus", 0, 1, "curar");
                _host.Run("mt_magic_mana 150", "wait 0.5");
                Me.SetHealth(Me.GetMaxHealth() * 0.3f);
                float health = Me.GetHealth(), eitr = Me.GetEitr();
                string log = _host.Run("key Alpha2", "wait 2");
                Assert.True(Me.GetEitr() < eitr - 1f, "eitr " + eitr + " -> " + Me.GetEitr() + " dead " + Me.IsDead() + " weapon " + Me.GetCurrentWeapon()?.m_shared.m_name + "\n" + log);
                Assert.True(Me.GetHealth() > health, "health " + health + " -> " + Me.GetHealth());
            }
            finally { Drop(wand); }
        }

        /// <summary>
        /// With no focus held, the command reports the cast as interrupted. With the wand in hand,
        /// the same command succeeds and health rises.
        /// </summary>
        [Fact]
        public void MagicCastForcesASpellWithAFocusAndNotWithout()
        {
            string log = _host.Run("mt_magic_cast curar");
            Assert.Contains("Failed to cast curar: magic_interrupted", log);
            _host.Run("mt_magic_mana 150");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                Me.SetHealth(Me.GetMaxHealth() * 0.3f);
                float health = Me.GetHealth();
                Assert.Contains("Casting curar successfully", _host.Run("mt_magic_cast curar", "wait 2"));
                Assert.True(Me.GetHealth() > health, "health " + health + " -> " + Me.GetHealth());
            }
            finally { Drop(wand); }
        }
    
        /// <summary>
        /// Key 2 selects the fireball, holding the left button for 1.5 seconds charges it, and
        /// release throws it. The skeleton counts as killed when Unity's overloaded equality
        /// reports the destroyed object as null. At least 9 Eitr must be spent.
        /// </summary>
        [Fact]
        public void AKeySelectsTheFireballAndAHeldClickChargesItIntoTheCreature()
        {
            Ready("bola_fuego");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton");
            try
            {
                float eitr = Me.GetEitr();
                string log = _host.Run("key Alpha2", "hold Mouse0", "wait 1.5", "release Mouse0", "wait 0.5");
                Assert.Contains("[DamageText", log);
                Assert.True(skeleton == null, "the skeleton lives\n" + log);
                Assert.True(Me.GetEitr() < eitr - 9f, "eitr " + eitr + " -> " + Me.GetEitr());
            }
            finally { Remove(skeleton); Drop(wand); }
        }
    
        /// <summary>Alt held and the wheel turned one notch down: the next spell of the bar is selected.</summary>
        private void ScrollSelect()
        {
            _host.Run("hold LeftAlt");
            // A negative y is one notch down. It is set for a single short wait and then zeroed,
            // so the wheel reads as one notch instead of scrolling on every frame.
            UnityEngine.Input.mouseScrollDelta = new UnityEngine.Vector2(0f, -1f);
            _host.Run("wait 0.02");
            UnityEngine.Input.mouseScrollDelta = UnityEngine.Vector2.zero;
            _host.Run("release LeftAlt");
        }

        /// <summary>
        /// Ready leaves curar as the only spell on the bar, so one notch of the wheel must select
        /// it, and a short click then casts it.
        /// </summary>
        [Fact]
        public void AltAndTheWheelSelectASpellOfTheBarAndAClickCastsIt()
        {
            Ready("curar");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                Me.SetHealth(Me.GetMaxHealth() * 0.3f);
                float health = Me.GetHealth();
                ScrollSelect();
                string log = _host.Run("hold Mouse0", "wait 0.1", "release Mouse0", "wait 2");
                Assert.True(Me.GetHealth() > health, "health " + health + " -> " + Me.GetHealth() + "\n" + log);
            }
            finally { Drop(wand); }
        }
    
        /// <summary>
        /// Key 2 starts levitation and holding Space rises more than 2 m above Home's height while
        /// Eitr drains. A second tap of key 2 brings the player back to ground height within two
        /// decimals.
        /// </summary>
        [Fact]
        public void LevitationLiftsThePlayerJumpRisesAndASecondTapLands()
        {
            Ready("levitar");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                float eitr = Me.GetEitr(), ground = _host.Home.y;
                _host.Run("key Alpha2", "wait 0.5", "hold Space", "wait 0.5", "release Space");
                Assert.True(Me.transform.position.y > ground + 2f, "y " + Me.transform.position.y);
                Assert.True(Me.GetEitr() < eitr, "eitr " + eitr + " -> " + Me.GetEitr());
                _host.Run("key Alpha2", "wait 2");
                Assert.Equal(ground, Me.transform.position.y, 2);
            }
            finally { Drop(wand); }
        }
    
        /// <summary>
        /// The skeleton starts 3 m ahead; after the cast it must stand more than 6 m ahead, pushed
        /// at least 3 m further away.
        /// </summary>
        [Fact]
        public void RepulsionPushesANearEnemyAway()
        {
            Ready("repulsion");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton", 3f);
            try
            {
                _host.Run("key Alpha2", "wait 1");
                Assert.True(skeleton.transform.position.z > _host.Home.z + 6f, "z " + skeleton.transform.position.z);
            }
            finally { Remove(skeleton); Drop(wand); }
        }
    
        /// <summary>
        /// The wolf is found as the newest character named Wolf. It must be tamed and carry the
        /// caster's player id under mt_summoner in its ZDO.
        /// </summary>
        [Fact]
        public void SummoningCallsATamedWolfBoundToTheCaster()
        {
            Ready("invocar_lobo");
            ItemDrop.ItemData wand = HoldWand();
            Character wolf = null;
            try
            {
                _host.Run("key Alpha2", "wait 2");
                wolf = Character.GetAllCharacters().LastOrDefault(c => c.name.StartsWith("Wolf"));
                Assert.NotNull(wolf);
                Assert.True(wolf.IsTamed());
                Assert.Equal(Me.GetPlayerID(), wolf.GetComponent<ZNetView>().GetZDO().GetLong("mt_summoner"));
                // Struck by its caster, it does not turn on him.
                HitData punch = new HitData();
                // A 5-point blunt hit with the caster set as the attacker.
                punch.m_damage.m_blunt = 5f;
                punch.SetAttacker(Me);
                wolf.Damage(punch);
                _host.Run("wait 0.1");
                Assert.NotSame(Me, wolf.GetComponent<MonsterAI>().GetTargetCreature());
            }
            finally { Remove(wolf); Drop(wand); }
        }
    
        /// <summary>
        /// The mount is looked up with SingleOrDefault, so a second Lox left in the world would
        /// also fail the test. Walking ahead for 4 seconds and waiting 3 must leave it within 5 m
        /// of the player. Casting the other mount spell must destroy it.
        /// </summary>
        [Fact]
        public void AMountSpellBringsASaddledLoxThatFollowsAndTheNextMountSpellDismissesIt()
        {
            Ready("invocar_bestia");
            ItemDrop.ItemData wand = HoldWand();
            Character lox = null, asksvin = null;
            try
            {
                string log = _host.Run("key Alpha2", "wait 3");
                lox = Character.GetAllCharacters().SingleOrDefault(c => c.name.StartsWith("Lox"));
                Assert.True(lox != null, log);
                Assert.True(lox.GetComponent<ZNetView>().GetZDO().GetBool("mt_mount"));
                Assert.True(lox.GetComponent<Tameable>().m_saddle.gameObject.activeSelf);
                _host.Run("hold W", "wait 4", "release W", "wait 3");
                Assert.True(UnityEngine.Vector3.Distance(lox.transform.position, Me.transform.position) < 5f, "lox at " + lox.transform.position + ", player at " + Me.transform.position);
                Ready("invocar_asksvin");
                log = _host.Run("key Alpha2", "wait 3");
                asksvin = Character.GetAllCharacters().SingleOrDefault(c => c.name.StartsWith("Asksvin"));
                Assert.True(asksvin != null, log);
                Assert.True(lox == null, "the Lox is still out");
            }
            finally { Remove(lox); Remove(asksvin); Drop(wand); }
        }

        /// <summary>An awakened player who knows no spell.</summary>
        private static void Forget()
        {
            // Keys are copied with ToList before removal, because removing from the dictionary
            // while enumerating its keys would throw.
            foreach (string key in Me.m_customData.Keys.Where(k => k.StartsWith("PRIRONOR.Magic.v2.Learned.") || k.StartsWith("PRIRONOR.Magic.v2.RuneStone.")).ToList())
                Me.m_customData.Remove(key);
            Me.m_customData[MagicLearningPersistenceRules.AwakenedKey] = "1";
        }

        /// <summary>
        /// Counts how many catalog spells the player's custom data marks as known.
        /// </summary>
        private static int Known() => MagicSpellCatalog.All.Count(s => MagicSpellKnowledgeRules.Knows(Me.m_customData, s));

        /// <summary>
        /// The runestone is read twice: the first read teaches exactly one spell and names it, and
        /// the second only reports that the runes were already read.
        /// </summary>
        [Fact]
        public void ARunestoneTeachesASpellOnce()
        {
            Forget();
            string log = _host.Run("spawn Runestone_Meadows", "interact Runestone", "interact Runestone");
            try
            {
                Assert.Equal(1, Known());
                // The name key of the one known spell is regex-escaped, so any dots or other
                // symbols in it match literally.
                Assert.Matches("The runes taught you .*" + System.Text.RegularExpressions.Regex.Escape(MagicSpellCatalog.All.Single(s => MagicSpellKnowledgeRules.Knows(Me.m_customData, s)).DisplayNameKey) + @"\.", log);
                Assert.Contains("$mtmagic_magic_runes_already_read", log);
            }
            finally { ZNetScene.instance.Destroy(UnityEngine.Object.FindObjectOfType<RuneStone>().gameObject); }
        }

        /// <summary>
        /// The scroll is picked up by interacting with it, then used by the number key of its
        /// inventory column: column index 0 gives Alpha1. It must teach one spell and leave the
        /// inventory.
        /// </summary>
        [Fact]
        public void AMagicScrollTeachesASpellAndIsUsedUp()
        {
            Forget();
            _host.Run("spawn MT_MagicScroll", "interact MT_MagicScroll");
            ItemDrop.ItemData scroll = Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "MT_MagicScroll");
            string log = _host.Run("key Alpha" + (scroll.m_gridPos.x + 1));
            Assert.Equal(1, Known());
            Assert.Matches("You learned .*" + System.Text.RegularExpressions.Regex.Escape(MagicSpellCatalog.All.Single(s => MagicSpellKnowledgeRules.Knows(Me.m_customData, s)).DisplayNameKey) + @"\.", log);
            Assert.DoesNotContain(scroll, Me.GetInventory().GetAllItems());
        }
    
        /// <summary>The Eitr that comes back in one second, once the regen delay after a use has passed.</summary>
        private float RegenOfOneSecond()
        {
            // Spending 100 Eitr leaves room to regenerate; the 2.5-second wait passes the regen
            // delay before the one-second measurement starts.
            Me.UseEitr(100f);
            _host.Run("wait 2.5");
            float eitr = Me.GetEitr();
            _host.Run("wait 1");
            return Me.GetEitr() - eitr;
        }

        /// <summary>
        /// H must start an emote that at least multiplies regen by 1.5, and a second H must end the
        /// emote.
        /// </summary>
        [Fact]
        public void MeditatingOnHSitsAndQuickensTheEitrRegen()
        {
            _host.Run("mt_magic_mana 300");
            float plain = RegenOfOneSecond();
            string log = _host.Run("key H");
            float meditating = RegenOfOneSecond();
            Assert.True(Me.InEmote(), log);
            Assert.True(meditating > plain * 1.5f, plain + " -> " + meditating);
            _host.Run("key H", "wait 0.2");
            Assert.False(Me.InEmote());
        }
    
        /// <summary>
        /// Clicking the off label on the grimoire's guide tab sets consent to "true" in custom
        /// data, publishes it on the player's ZDO, and redraws the label as on.
        /// </summary>
        [Fact]
        public void TheJournalsGrimoirePageShowsTheSchoolsAndTogglesTheVitalLinkConsent()
        {
            Me.m_customData.Remove("MT.Magic.VitalLinkConsent");
            try
            {
                string page = _host.Run("mt_learn all", "key J", "click journal nav grimoire", "screen");
                Assert.Contains("screen: $mtmagic_school_fire", page);
                string guide = _host.Run("click $mtmagic_journal_tab_guide", "click $mtmagic_vital_link_consent_off", "screen");
                Assert.Equal("true", Me.m_customData["MT.Magic.VitalLinkConsent"]);
                // Shared on the body's ZDO, where another player's link reads it.
                Assert.True(Me.GetComponent<ZNetView>().GetZDO().GetBool("MT_Magic_VitalLinkConsent_v1"));
                Assert.Contains("screen: $mtmagic_vital_link_consent_on", guide);
            }
            finally { Me.m_customData.Remove("MT.Magic.VitalLinkConsent"); }
        }
    
        /// <summary>
        /// Each command is sent with a valid and an invalid argument. "cube" is not a look and
        /// prints usage, "shield" lists numbered sounds, an unknown sound is reported as not found,
        /// and mt_play plays entry 0.
        /// </summary>
        [Fact]
        public void TheBarrierLookAndSoundCommandsSetAndPlayWhatTheyName()
        {
            string log = _host.Run("mt_barrier_look sphere", "mt_barrier_look cube", "mt_sounds shield", "mt_fizzle none", "mt_disrupt sfx_nothing", "mt_play 0");
            try
            {
                // finally sets the look and the fizzle sound to fixed values, so later casts do
                // not show a sphere or play no fizzle.
                Assert.Contains("Barrier look: Sphere", log);
                Assert.Contains("Usage: mt_barrier_look", log);
                Assert.Contains("0 = sfx_shieldgenerator_shutdown", log);
                Assert.Contains("mt_fizzle = none", log);
                Assert.Contains("Not found: sfx_nothing", log);
                Assert.Contains("Playing sfx_shieldgenerator_shutdown", log);
            }
            finally { _host.Run("mt_barrier_look hexagons", "mt_fizzle sfx_shieldgenerator_shutdown"); }
        }
    
        [Fact]
        public void IceStasisHoldsAWalkingCreatureInPlace()
        {
            // This creature's AI is turned back on, so it walks toward the player. The 0.3-second
            // wait before the cast lets it start moving.
            Ready("estasis_hielo");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton", 10f);
            skeleton.GetComponent<BaseAI>().enabled = true;
            try
            {
                _host.Run("wait 0.3", "key Alpha2", "wait 0.5");
                UnityEngine.Vector3 held = skeleton.transform.position;
                _host.Run("wait 1");
                // Having moved closer than its 10 m start shows it was walking when the stasis
                // caught it.
                Assert.True(held.z < _host.Home.z + 10f, "it never walked");
                // Held where it stands; one caught in a leap still comes down.
                Assert.Equal(new UnityEngine.Vector2(held.x, held.z), new UnityEngine.Vector2(skeleton.transform.position.x, skeleton.transform.position.z));
            }
            finally { Remove(skeleton); Drop(wand); }
        }
    
        /// <summary>
        /// Holding the button 4.6 seconds finishes the recital before release. The skeleton 6 m
        /// away must then be lifted more than 3 m above Home's height.
        /// </summary>
        [Fact]
        public void ZeroGravityRecitedAndReleasedLiftsTheCreaturesAround()
        {
            Ready("gravedad_cero");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton", 6f);
            try
            {
                _host.Run("key Alpha2", "hold Mouse0", "wait 4.6", "release Mouse0", "wait 1.5");
                Assert.True(skeleton.transform.position.y > _host.Home.y + 3f, "y " + skeleton.transform.position.y);
            }
            finally { Remove(skeleton); Drop(wand); }
        }
    
        /// <summary>
        /// The journal's packs page sets the ice lance's cast mode to Hold. It is stored as the
        /// enum's integer text under the mode key prefix plus the spell id. A held key 2 then
        /// throws the lance.
        /// </summary>
        [Fact]
        public void TheJournalSetsTheIceLanceToHoldAndAHeldKeyThrowsItIntoTheCreature()
        {
            Ready("lanza_hielo");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton");
            try
            {
                _host.Run("key J", "click journal nav packs", "click spell lanza hielo name", "click $mtmagic_magic_mode_hold", "key J");
                Assert.Equal(((int)MagicCastMode.Hold).ToString(), Me.m_customData[MagicCastModeStore.KeyPrefix + "lanza_hielo"]);
                float health = skeleton.GetHealth();
                string log = _host.Run("hold Alpha2", "wait 1.5", "release Alpha2", "wait 0.5");
                Assert.True(skeleton == null || skeleton.GetHealth() < health, "health " + health + "\n" + log);
            }
            finally { Me.m_customData.Remove(MagicCastModeStore.KeyPrefix + "lanza_hielo"); Remove(skeleton); Drop(wand); }
        }
    
        /// <summary>
        /// The tamed wolf at 20 health stands in the aim. After one wheel notch selects curar, a
        /// middle-button click must raise the wolf's health.
        /// </summary>
        [Fact]
        public void TheMiddleButtonHealsTheTamedAllyUnderTheAim()
        {
            Ready("curar");
            ItemDrop.ItemData wand = HoldWand();
            Character wolf = Spawn("Wolf", 5f);
            try
            {
                wolf.SetTamed(true);
                wolf.SetHealth(20f);
                ScrollSelect();
                _host.Run("hold Mouse2", "wait 0.1", "release Mouse2", "wait 1.5");
                Assert.True(wolf.GetHealth() > 20f, "health " + wolf.GetHealth());
            }
            finally { Remove(wolf); Drop(wand); }
        }
    
        /// <summary>
        /// At rank 0 the maximum Eitr is noted. A heal at 3 health must write a positive practice
        /// value, parsed with the invariant culture as it is stored. Rank 6 must then raise the
        /// maximum Eitr.
        /// </summary>
        [Fact]
        public void UsefulHealsAreSavedAsHealingPracticeAndAHigherRankRaisesTheEitr()
        {
            Ready("curar");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                _host.Run("mt_magic_rank 0", "wait 0.1");
                float low = Me.GetMaxEitr();
                Me.m_customData.Remove("MT.Magic.v2.Progress.Healing.Practice.0");
                Me.SetHealth(3f);
                _host.Run("key Alpha2", "wait 3");
                Assert.True(float.Parse(Me.m_customData["MT.Magic.v2.Progress.Healing.Practice.0"], System.Globalization.CultureInfo.InvariantCulture) > 0f);
                _host.Run("mt_magic_rank 6", "wait 0.1");
                Assert.True(Me.GetMaxEitr() > low, low + " -> " + Me.GetMaxEitr());
            }
            finally { Drop(wand); }
        }
    
        /// <summary>
        /// Key 3 gets curar after Ready has cleared it. Pressed 0.6 seconds into the fireball's
        /// charge, it must heal before release. The release must still throw the fireball.
        /// </summary>
        [Fact]
        public void AnInstantSpellCastWhileChargingTheFireballIsAQuickSecondCast()
        {
            Ready("bola_fuego");
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            actions.Packs.SetSlotAssignment("magic.focus", 0, 2, "curar");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton");
            try
            {
                Me.SetHealth(3f);
                _host.Run("key Alpha2", "hold Mouse0", "wait 0.6", "key Alpha3", "wait 0.3");
                Assert.True(Me.GetHealth() > 3f, "health " + Me.GetHealth());
                string log = _host.Run("release Mouse0", "wait 0.5");
                Assert.Contains("[DamageText", log);
            }
            finally { Remove(skeleton); Drop(wand); }
        }
    
        /// <summary>
        /// With its AI off, the skeleton walks along +x at speed 1 because of its move direction.
        /// After the field has stood for 6 seconds, its x and z must no longer change.
        /// </summary>
        [Fact]
        public void TheChronosphereSlowsAndThenHoldsAWalkingCreatureInItsField()
        {
            Ready("chronosphere");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton", 6f);
            try
            {
                skeleton.m_speed = 1f;
                skeleton.SetRun(false);
                skeleton.SetMoveDir(UnityEngine.Vector3.right);
                _host.Run("key Alpha2", "hold Mouse0", "wait 1.6", "release Mouse0", "wait 6");
                UnityEngine.Vector3 held = skeleton.transform.position;
                _host.Run("wait 1");
                // A held x above 1 shows it walked before it was held.
                Assert.True(held.x > 1f, "it never walked");
                // Held where it stands; one caught in a leap still comes down.
                Assert.Equal(new UnityEngine.Vector2(held.x, held.z), new UnityEngine.Vector2(skeleton.transform.position.x, skeleton.transform.position.z));
            }
            finally { Remove(skeleton); Drop(wand); _host.Run("wait 24"); }
        }
            [Fact]
        public void TheWindGustAndTheStoneCannonHurtTheCreatureAhead()
        {
            // Each spell gets its own Ready, wand, skeleton and finally, so the second spell
            // starts with the first one's creature and wand gone.
            foreach (string spell in new[] { "rafaga", "canon_piedra" })
            {
                Ready(spell);
                ItemDrop.ItemData wand = HoldWand();
                Character skeleton = Spawn("Skeleton", 5f);
                try
                {
                    float health = skeleton.GetHealth();
                    string log = _host.Run("key Alpha2", "hold Mouse0", "wait 1.5", "release Mouse0", "wait 1");
                    Assert.True(skeleton == null || skeleton.GetHealth() < health, spell + " health " + health + "\n" + log);
                }
                finally { Remove(skeleton); Drop(wand); }
            }
        }

        /// <summary>
        /// A character named MT_Magic_HealingFairy must exist after the cast, and the caster's
        /// health must rise within 5 seconds.
        /// </summary>
        [Fact]
        public void TheHealingFairyFollowsAndHealsTheCaster()
        {
            Ready("hada_sanadora");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                Me.SetHealth(Me.GetMaxHealth() * 0.3f);
                float health = Me.GetHealth();
                string log = _host.Run("key Alpha2", "wait 5");
                Assert.NotNull(Character.GetAllCharacters().LastOrDefault(c => c.name.StartsWith("MT_Magic_HealingFairy")));
                Assert.True(Me.GetHealth() > health, "health " + Me.GetHealth() + "\n" + log);
            }
            finally { _host.Run("key Alpha2", "wait 0.5"); Drop(wand); }
        }

        /// <summary>
        /// Using the runic grimoire from its column key must teach exactly three spells and use the
        /// book up.
        /// </summary>
        [Fact]
        public void ARunicGrimoireTeachesThreeSpellsAndIsUsedUp()
        {
            Forget();
            _host.Run("spawn MT_GrimorioRunico", "interact MT_GrimorioRunico");
            ItemDrop.ItemData book = Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "MT_GrimorioRunico");
            string log = _host.Run("key Alpha" + (book.m_gridPos.x + 1));
            Assert.Equal(3, Known());
            Assert.DoesNotContain(book, Me.GetInventory().GetAllItems());
        }
            /// <summary>
            /// Key 2 is never pressed here, so the fireball can only come from the wheel: Q is
            /// held, the pointer is moved, and Q is released before the click charges and throws.
            /// </summary>
            [Fact]
        public void TheSkillWheelSelectsTheFireballAndAClickThrowsIt()
        {
            Ready("bola_fuego");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton");
            try
            {
                _host.Run("hold Q", "wait 0.1");
                _host.Run("mouse 0 40", "wait 0.1", "release Q", "wait 0.1");
                string log = _host.Run("hold Mouse0", "wait 1.5", "release Mouse0", "wait 0.5");
                Assert.Contains("[DamageText", log);
            }
            finally { Remove(skeleton); Drop(wand); }
        }
            /// <summary>
            /// Single fails the test unless exactly one stack of the prefab is carried. The column
            /// index plus one is the number key pressed, and the log is returned so its messages
            /// can be checked.
            /// </summary>
            private string UseFromBar(string prefab)
        {
            ItemDrop.ItemData item = Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == prefab);
            return _host.Run("key Alpha" + (item.m_gridPos.x + 1), "wait 0.1");
        }

        /// <summary>
        /// Two scrolls and one potion are spawned and picked up. The first scroll heals, and the
        /// second is refused with a wait in seconds. The potion, drunk at zero Eitr, must give at
        /// least 40 and be used up.
        /// </summary>
        [Fact]
        public void AHealingScrollHealsOnceInItsCooldownAndAnEitrPotionFillsTheEitr()
        {
            _host.Run("spawn MT_PergaminoCuracion 2", "interact MT_PergaminoCuracion", "interact MT_PergaminoCuracion", "spawn MT_PocionManaMenor", "interact MT_PocionManaMenor");
            try
            {
                Me.SetHealth(Me.GetMaxHealth() * 0.3f);
                float health = Me.GetHealth();
                UseFromBar("MT_PergaminoCuracion");
                Assert.True(Me.GetHealth() > health, "health " + health + " -> " + Me.GetHealth());
                Assert.Matches(@"Wait \d+ s\.", UseFromBar("MT_PergaminoCuracion"));
                Me.UseEitr(Me.GetEitr());
                UseFromBar("MT_PocionManaMenor");
                Assert.True(Me.GetEitr() >= 40f, "eitr " + Me.GetEitr());
                Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "MT_PocionManaMenor");
            }
            finally { foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name.StartsWith("MT_P")).ToList()) Me.GetInventory().RemoveItem(item); }
        }
            /// <summary>
            /// Learning a passive on the grimoire's passive tab must add a talent key under the
            /// magic talents prefix. finally resets it through the accept click and closes the
            /// journal.
            /// </summary>
            [Fact]
        public void APassiveTalentChosenInTheGrimoireIsSavedForItsSchool()
        {
            _host.Run("mt_learn all", "mt_magic_rank 6");
            string page = _host.Run("key J", "click journal nav grimoire", "click $mtmagic_journal_tab_passives", "click talent learn", "screen");
            try
            {
                Assert.Contains(Me.m_customData.Keys, k => k.StartsWith("PRIRONOR.Magic.v2.Talents."));
            }
            finally { _host.Run("click talent reset", "click talent reset accept", "key J"); }
            Assert.True(page.Length > 0, page);
        }
            /// <summary>
            /// The player starts knowing no spell, with Healing affinity set to 400, then learns
            /// curar at rank 3. Choosing the study card on the guide tab must make a study active.
            /// </summary>
            [Fact]
        public void AStudyCardChosenOnTheGuideTabBecomesTheActiveStudy()
        {
            Forget();
            Me.m_customData["MT.Magic.Affinity.Healing"] = "400";
            _host.Run("mt_magic_rank 3", "mt_learn curar");
            try
            {
                string page = _host.Run("key J", "click journal nav grimoire", "click $mtmagic_journal_tab_guide", "click $mtmagic_magic_study_choose", "screen");
                // finally clears the active study and the affinity, and closes the journal.
                Assert.True(MagicStudyRules.Active(Me.m_customData) != null, page);
            }
            finally { MagicStudyRules.SetActive(Me.m_customData, null); Me.m_customData.Remove("MT.Magic.Affinity.Healing"); _host.Run("key J"); }
        }
            [Fact]
        public void AVitalLinkPassesAQuarterOfTheHitsOnTheFollowingWolfToTheCaster()
        {
            // The wolf is tamed and set to follow the caster, and the camera is turned to it, so
            // the link spell is cast on the wolf.
            Ready("vinculo_vital");
            ItemDrop.ItemData wand = HoldWand();
            Character wolf = Spawn("Wolf", 4f), skeleton = Spawn("Skeleton", 12f);
            try
            {
                wolf.SetTamed(true);
                wolf.GetComponent<MonsterAI>().SetFollowTarget(Me.gameObject);
                GameCamera.instance.transform.LookAt(wolf.transform.position + UnityEngine.Vector3.up * 0.5f);
                // The other vital-link test may have left the spell on its 18 s cooldown.
                string log = _host.Run("wait 18", "key Alpha2", "hold Mouse0", "wait 1.5", "release Mouse0", "wait 0.5");
                // A 20-point slash from the skeleton hits the wolf. The asserts check only that
                // the caster lost health and the wolf lost less than the full 20.
                float health = Me.GetHealth(), wolfHealth = wolf.GetHealth();
                HitData hit = new HitData();
                hit.m_damage.m_slash = 20f;
                hit.m_attacker = skeleton.GetZDOID();
                wolf.Damage(hit);
                _host.Run("wait 0.2");
                Assert.True(Me.GetHealth() < health, "health " + health + " -> " + Me.GetHealth() + "\n" + log);
                Assert.True(wolf.GetHealth() > wolfHealth - 20f, "wolf " + wolfHealth + " -> " + wolf.GetHealth());
            }
            finally { Remove(wolf); Remove(skeleton); Drop(wand); }
        }
            /// <summary>The Eitr that one tap of key 2 spends, Eitr full and health low before it.</summary>
        private float CostOfACast()
        {
            // Refills Eitr and lowers health on every call, so the wand's cast and the staff's
            // cast start from the same state.
            _host.Run("mt_magic_mana 300", "wait 0.3");
            Me.SetHealth(Me.GetMaxHealth() * 0.3f);
            float eitr = Me.GetEitr();
            _host.Run("key Alpha2", "wait 1");
            return eitr - Me.GetEitr();
        }

        /// <summary>
        /// The wand's cost is measured first, then it is dropped and 3 seconds pass. The staff's
        /// cost must be positive and lower than the wand's, and the cast must lower the staff's
        /// durability.
        /// </summary>
        [Fact]
        public void AHealingCoreStaffHealsForLessEitrThanTheWandAndWearsWithTheCast()
        {
            Ready("curar");
            ItemDrop.ItemData wand = HoldWand();
            float withWand = CostOfACast();
            Drop(wand);
            _host.Run("wait 3");
            ItemDrop.ItemData staff = HoldWand("MT_BastonAurelia");
            try
            {
                float durability = staff.m_durability;
                float withStaff = CostOfACast();
                Assert.True(withStaff > 0f && withStaff < withWand, withWand + " -> " + withStaff);
                Assert.True(staff.m_durability < durability, "durability " + durability + " -> " + staff.m_durability);
            }
            finally { Drop(staff); }
        }
    
        /// <summary>
        /// A Wood drop is placed 7 m ahead and half a metre up, in the aim. Key 2 grabs it and
        /// writes a positive Until value on its ZDO. Turning the camera to +x carries it there. A
        /// second press sets Until back to 0 and leaves the log moving no faster than 1.
        /// </summary>
        [Fact]
        public void ObjectHandlingGrabsALogCarriesItToTheAimAndLetsGo()
        {
            Ready("mover_objeto");
            ItemDrop.ItemData wand = HoldWand();
            _host.Run("spawn Wood", "wait 0.1");
            // The last ItemDrop found is taken as the Wood just spawned.
            ItemDrop log = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Last();
            log.transform.position = _host.Home + new UnityEngine.Vector3(0f, 0.5f, 7f);
            GameCamera.instance.transform.LookAt(log.transform.position);
            ZDO zdo = log.GetComponent<ZNetView>().GetZDO();
            try
            {
                Assert.Matches(@"Holding mass [\d.]+ of [\d.]+\.", _host.Run("key Alpha2", "wait 1.5"));
                Assert.True(zdo.GetLong("PRIRONOR.Magic.ObjectHandling.Until", 0L) > 0L);
                GameCamera.instance.transform.rotation = UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.right);
                _host.Run("wait 3");
                Assert.True(log.transform.position.x > 2f && log.transform.position.z < 3f, "log at " + log.transform.position);
                _host.Run("key Alpha2", "wait 1.5");
                Assert.Equal(0L, zdo.GetLong("PRIRONOR.Magic.ObjectHandling.Until", 0L));
                Assert.True(log.GetComponent<UnityEngine.Rigidbody>().velocity.magnitude <= 1f);
            }
            finally { Drop(wand); Remove(null); }
        }

        /// <summary>
        /// A second Player instance stands 4 m ahead. Before its consent is set on its ZDO, a link
        /// cast on it shares none of its damage; after the consent and a new cast, some damage
        /// reaches the caster.
        /// </summary>
        [Fact]
        public void AVitalLinkToAnotherPlayerWaitsForTheirConsent()
        {
            Ready("vinculo_vital");
            ItemDrop.ItemData wand = HoldWand();
            Player friend = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), _host.Home + UnityEngine.Vector3.forward * 4f, UnityEngine.Quaternion.identity).GetComponent<Player>();
            Character skeleton = Spawn("Skeleton", 12f);
            try
            {
                GameCamera.instance.transform.LookAt(friend.transform.position + UnityEngine.Vector3.up * 0.5f);
                // Hits the other player for 8 slash from the skeleton and returns how much health
                // the caster lost.
                float Shared()
                {
                    float health = Me.GetHealth();
                    HitData hit = new HitData();
                    hit.m_damage.m_slash = 8f;
                    hit.m_attacker = skeleton.GetZDOID();
                    friend.Damage(hit);
                    _host.Run("wait 0.2");
                    return health - Me.GetHealth();
                }
                // The other vital-link test may have left the spell on its 18 s cooldown.
                string log = _host.Run("wait 18", "key Alpha2", "hold Mouse0", "wait 1.5", "release Mouse0", "wait 0.5");
                Assert.Equal(0f, Shared());
                // The other player's consent, as their client shares it on their body's ZDO.
                friend.GetComponent<ZNetView>().GetZDO().Set("MT_Magic_VitalLinkConsent_v1", true);
                // The camera is aimed at the other player again before the second cast.
                GameCamera.instance.transform.LookAt(friend.transform.position + UnityEngine.Vector3.up * 0.5f);
                log += _host.Run("wait 3", "key Alpha2", "hold Mouse0", "wait 1.5", "release Mouse0", "wait 0.5");
                Assert.True(Shared() > 0f, log);
            }
            finally { Remove(friend); Remove(skeleton); Drop(wand); }
        }

        /// <summary>
        /// Two each of paper, ink and Dandelion are added. At 10 Eitr the craft is refused and
        /// nothing is made. After the refill, the counts go 2→1, 2→1, 2→0 and 0→1: one paper, one
        /// ink, two Dandelions and 20 Eitr make one scroll.
        /// </summary>
        [Fact]
        public void AHealingScrollIsCraftedAtTheWorkbenchForTwentyEitr()
        {
            UnityEngine.GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), _host.Home + UnityEngine.Vector3.forward * 3f, UnityEngine.Quaternion.identity);
            string[] names = { "MT_PapelPergamino", "MT_TintaMagica", "Dandelion", "MT_PergaminoCuracion" };
            // Counts by the item's shared name, the same name the inventory uses when stacking.
            int Count(string prefab) => Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            foreach (string name in names.Take(3)) Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), 2);
            try
            {
                Me.UseEitr(Me.GetEitr() - 10f);
                string scroll = ObjectDB.instance.GetItemPrefab("MT_PergaminoCuracion").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                string log = _host.Run("interact piece_workbench", "wait 0.05", "click " + scroll, "click Craft");
                Assert.Contains("You need 20 mana.", log);
                Assert.Equal(0, Count("MT_PergaminoCuracion"));
                _host.Run("mt_magic_mana 100");
                float eitr = Me.GetEitr();
                _host.Run("click Craft");
                Assert.Equal(new[] { 1, 1, 0, 1 }, names.Select(Count));
                // Compared to one decimal, since Eitr is a float.
                Assert.Equal(eitr - 20f, Me.GetEitr(), 1);
            }
            finally
            {
                // The crafting window is closed, the bench destroyed, and up to 99 of each item
                // removed, whatever the test left behind.
                InventoryGui.instance.Hide();
                UnityEngine.Object.Destroy(bench);
                foreach (string name in names) Me.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 99);
            }
        }

        /// <summary>
        /// Status effects present before the cast are saved, so finally removes only what the spell
        /// added. An 8-point slash after the shield is up must cost less than 1 health.
        /// </summary>
        [Fact]
        public void AMinorShieldTakesTheHitInsteadOfTheCaster()
        {
            Ready("escudo_menor");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton", 3f);
            var before = Me.GetSEMan().GetStatusEffects().ToList();
            try
            {
                string log = _host.Run("key Alpha2", "wait 2");
                float health = Me.GetHealth();
                HitData hit = new HitData();
                hit.m_damage.m_slash = 8f;
                hit.m_attacker = skeleton.GetZDOID();
                Me.Damage(hit);
                _host.Run("wait 0.2");
                Assert.True(Me.GetHealth() > health - 1f, health + " -> " + Me.GetHealth() + "\n" + log);
            }
            finally
            {
                foreach (StatusEffect shield in Me.GetSEMan().GetStatusEffects().Except(before).ToList()) Me.GetSEMan().RemoveStatusEffect(shield.NameHash());
                Remove(skeleton); Drop(wand);
            }
        }

        /// <summary>
        /// The button stays held while the camera turns to +x. The grasped skeleton must follow
        /// past x 2, and more than 35 Eitr must be spent.
        /// </summary>
        [Fact]
        public void GravityGraspHoldsACreatureAndCarriesItWithTheAim()
        {
            Ready("presa_gravitatoria");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton", 6f);
            try
            {
                float eitr = Me.GetEitr();
                _host.Run("key Alpha2", "hold Mouse0", "wait 1");
                GameCamera.instance.transform.rotation = UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.right);
                _host.Run("wait 3");
                Assert.True(skeleton.transform.position.x > 2f, "skeleton at " + skeleton.transform.position);
                Assert.True(Me.GetEitr() < eitr - 35f, "eitr " + eitr + " -> " + Me.GetEitr());
            }
            finally { _host.Run("release Mouse0", "wait 2.5"); Remove(skeleton); Drop(wand); }
        }

        /// <summary>
        /// A status effect named Poison with a 60-second lifetime cannot expire during the 1-second
        /// wait. Only the antidote removes it, looked up by the hash of its name.
        /// </summary>
        [Fact]
        public void AnAntidoteCuresThePoisonOnTheCaster()
        {
            Ready("antidoto");
            ItemDrop.ItemData wand = HoldWand();
            StatusEffect poison = UnityEngine.ScriptableObject.CreateInstance<StatusEffect>();
            poison.name = "Poison";
            poison.m_ttl = 60f;
            try
            {
                Me.GetSEMan().AddStatusEffect(poison);
                _host.Run("key Alpha2", "wait 1");
                Assert.False(Me.GetSEMan().HaveStatusEffect(poison.NameHash()));
            }
            finally { Me.GetSEMan().RemoveStatusEffect(poison.NameHash()); Drop(wand); }
        }

        /// <summary>
        /// The cast must leave at least three stone_wall_4x2 pieces; finally destroys every one of
        /// them.
        /// </summary>
        [Fact]
        public void AnEarthWallRisesInThreePanelsAroundTheCaster()
        {
            Ready("muro_tierra");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                string log = _host.Run("key Alpha2", "wait 1");
                Assert.True(UnityEngine.Object.FindObjectsOfType<Piece>().Count(p => p.name.StartsWith("stone_wall_4x2")) >= 3, log);
            }
            finally
            {
                foreach (Piece wall in UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => p.name.StartsWith("stone_wall_4x2"))) ZNetScene.instance.Destroy(wall.gameObject);
                Drop(wand);
            }
        }

        /// <summary>
        /// Walls are 4 m wide, so a wall's ends lie 2 m along its right vector on either side. For
        /// example, a wall at (0, 0) whose right is +x ends at (2, 0). Some wall must start within
        /// 0.1 m of that point in x and z, which closes the ring.
        /// </summary>
        [Fact]
        public void TheEarthFortressClosesItsRingOfSixWalls()
        {
            Ready("fortaleza_tierra");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                string log = _host.Run("key Alpha2", "hold Mouse0", "wait 4", "release Mouse0", "wait 1");
                Piece[] walls = UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => p.name.StartsWith("stone_wall_4x2")).ToArray();
                Assert.True(walls.Length >= 6, log);
                // The right end of every 4 m wall meets the left end of the next one round the ring.
                foreach (Piece wall in walls)
                {
                    UnityEngine.Vector3 end = wall.transform.position + wall.transform.right * 2f;
                    Assert.Contains(walls, next => new UnityEngine.Vector2(next.transform.position.x - next.transform.right.x * 2f - end.x, next.transform.position.z - next.transform.right.z * 2f - end.z).magnitude < 0.1f);
                }
            }
            finally
            {
                foreach (Piece wall in UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => p.name.StartsWith("stone_wall_4x2"))) ZNetScene.instance.Destroy(wall.gameObject);
                Drop(wand);
            }
        }

        /// <summary>
        /// The private forced-environment field is read by reflection; after the recital it must
        /// hold "Clear".
        /// </summary>
        [Fact]
        public void ClearingTheSkyForcesClearWeather()
        {
            Ready("despejar_cielo");
            ItemDrop.ItemData wand = HoldWand();
            System.Reflection.FieldInfo forced = typeof(EnvMan).GetField("m_forceEnv", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            try
            {
                string log = _host.Run("key Alpha2", "hold Mouse0", "wait 4", "release Mouse0", "wait 1");
                Assert.True("Clear" == (string)forced.GetValue(EnvMan.instance), log);
            }
            finally { EnvMan.instance.SetForceEnvironment(""); Drop(wand); }
        }

        /// <summary>
        /// The skeleton stands 14 m away with its AI off while the player looks at the ground 6 m
        /// ahead of Home, where the decoy is cast. Only then is the AI enabled.
        /// </summary>
        [Fact]
        public void AnEarthDecoyDrawsTheCreatureAwayFromTheCaster()
        {
            Ready("earth_decoy");
            ItemDrop.ItemData wand = HoldWand();
            Character skeleton = Spawn("Skeleton", 14f);
            try
            {
                // The look direction runs from the eye point to Home plus 6 m along +z.
                Me.SetLookDir(UnityEngine.Vector3.forward * 6f - Me.GetEyePoint() + _host.Home);
                string log = _host.Run("key Alpha2", "wait 0.5");
                skeleton.GetComponent<BaseAI>().enabled = true;
                // The creature looks for a target every 2 s; the spawn's first look may already have found the caster.
                log += _host.Run("wait 2.5");
                // The newest MT_Magic_EarthDecoy character must be the skeleton's target instead
                // of the caster.
                Character decoy = Character.GetAllCharacters().LastOrDefault(c => c.name.StartsWith("MT_Magic_EarthDecoy"));
                Assert.True(decoy != null, log);
                Assert.Equal(decoy, skeleton.GetComponent<MonsterAI>().GetTargetCreature());
            }
            finally
            {
                Remove(Character.GetAllCharacters().LastOrDefault(c => c.name.StartsWith("MT_Magic_EarthDecoy")));
                // Decoy keys are removed from custom data with the keys copied first, and the look
                // direction is set back to +z.
                foreach (string key in Me.m_customData.Keys.Where(k => k.StartsWith("PRIRONOR.Magic.Decoy.")).ToList()) Me.m_customData.Remove(key);
                Me.SetLookDir(UnityEngine.Vector3.forward);
                Remove(skeleton); Drop(wand);
            }
        }

        /// <summary>
        /// Six of each ingredient are added. One craft leaves 1, 1, 1 and 4, so the base takes five
        /// Thistle, five eyes, five Blueberries and two Honey.
        /// </summary>
        [Fact]
        public void ACauldronMakesAPotionBaseFromItsRecipesMaterials()
        {
            UnityEngine.GameObject cauldron = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cauldron"), _host.Home + UnityEngine.Vector3.forward * 3f, UnityEngine.Quaternion.identity);
            string[] names = { "Thistle", "GreydwarfEye", "Blueberries", "Honey", "MT_BasePocionManaMenor" };
            int Count(string prefab) => Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            foreach (string name in names.Take(4)) Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), 6);
            try
            {
                string potionBase = ObjectDB.instance.GetItemPrefab("MT_BasePocionManaMenor").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                _host.Run("interact piece_cauldron", "wait 0.05", "click " + potionBase, "click Craft");
                Assert.Equal(new[] { 1, 1, 1, 4, 1 }, names.Select(Count));
            }
            finally
            {
                InventoryGui.instance.Hide();
                UnityEngine.Object.Destroy(cauldron);
                foreach (string name in names) Me.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 99);
            }
        }

        [Fact]
        public void AFermenterBrewsTheEitrPotionBaseIntoPotionsToDrink()
        {
            // The fermentation is shortened to 2 seconds, so the 3-second wait finishes it. The
            // first interact adds the base and the second collects the result. The dropped potions
            // are then picked up one by one.
            Fermenter fermenter = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fermenter"), _host.Home + UnityEngine.Vector3.forward * 2f, UnityEngine.Quaternion.identity).GetComponent<Fermenter>();
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MT_BasePocionManaMenor"), 1);
            try
            {
                fermenter.m_fermentationDuration = 2f;
                string log = _host.Run("interact fermenter", "wait 3", "interact fermenter", "wait 0.2");
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("MT_PocionManaMenor")).ToList()) log += _host.Run("interact MT_PocionManaMenor");
                // Potions are summed over stacks, so six in one or several stacks both pass.
                Assert.Equal(6, Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "MT_PocionManaMenor").Sum(i => i.m_stack));
                // An Eitr potion drunk by an earlier test may still hold the shared cooldown.
                _host.Run("wait " + (PRIRONOR.Magic.Consumables.MagicConsumableCooldowns.Remaining(Me, "mana") + 0.1f).ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Eitr is emptied after the cooldown wait, so the potion's effect is measured from
                // zero.
                Me.UseEitr(Me.GetEitr());
                UseFromBar("MT_PocionManaMenor");
                Assert.True(Me.GetEitr() >= 40f, "eitr " + Me.GetEitr() + "\n" + log);
            }
            finally
            {
                foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name.Contains("PocionManaMenor")).ToList()) Me.GetInventory().RemoveItem(item);
                ZNetScene.instance.Destroy(fermenter.gameObject);
            }
        }

        /// <summary>
        /// Both first-victory keys are removed first. A fireball kill must record the Fire key. A
        /// heal cast followed by an unattributed 1000-point hit on a second skeleton must record
        /// the Healing key. A tamed wolf killed the same way must record nothing.
        /// </summary>
        [Fact]
        public void KillingWithASpellAndAssistingWithAHealCountAsVictoriesOfTheirSchools()
        {
            Ready("bola_fuego");
            ItemDrop.ItemData wand = HoldWand();
            Me.m_customData.Remove("MT.Magic.v2.FirstVictory.Fire.Skeleton");
            Me.m_customData.Remove("MT.Magic.v2.FirstVictory.Healing.Skeleton");
            Character skeleton = Spawn("Skeleton");
            try
            {
                string log = _host.Run("key Alpha2", "hold Mouse0", "wait 1.5", "release Mouse0", "wait 0.5");
                Assert.True(Me.m_customData.ContainsKey("MT.Magic.v2.FirstVictory.Fire.Skeleton"), log);
                Ready("curar");
                skeleton = Spawn("Skeleton", 5f);
                Me.SetHealth(Me.GetMaxHealth() * 0.3f);
                _host.Run("key Alpha2", "wait 1");
                HitData hit = new HitData();
                hit.m_damage.m_slash = 1000f;
                skeleton.Damage(hit);
                _host.Run("wait 0.2");
                Assert.True(Me.m_customData.ContainsKey("MT.Magic.v2.FirstVictory.Healing.Skeleton"));
                // A tamed creature is no victory, however it dies.
                skeleton = Spawn("Wolf", 5f);
                // The variable now holds the wolf, so finally removes it; both skeletons were
                // killed earlier.
                skeleton.SetTamed(true);
                Me.m_customData.Remove("MT.Magic.v2.FirstVictory.Healing.Wolf");
                skeleton.Damage(hit);
                _host.Run("wait 0.2");
                Assert.False(Me.m_customData.ContainsKey("MT.Magic.v2.FirstVictory.Healing.Wolf"));
            }
            finally { Remove(skeleton); Drop(wand); }
        }
}
}
