/*
 * Drives one running game host through the shared HostFixture: Run sends scripted input such as
 * key presses, holds, mouse moves and waits, and "screen" returns the visible text. Tests assert
 * on that text, on objects found under Hud.instance, and on the invocations the Skill provider
 * records. The constructor resets the host, registers Skill, puts "hud.strike" in the first slot
 * of the first pack of "hud.loadout" and equips a sword. Dispose undoes these in reverse order.
 * Tests that change static MTHudPlugin settings or the resource registries restore them in finally
 * blocks, because every test in the "host" collection uses the same host and xUnit runs them one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Armor;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Foundation.Public.Resources;
using PRIRONOR.Hud.Kernel;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Hud (MT HUD): skill keys and labels, the wheel, damage numbers, key hints, the HUD views, the action-bar lease.</summary>
    [Collection("host")]
    public sealed class HudTests : IDisposable
    {
        private readonly HostFixture _host;
        private readonly Skill _skill = new Skill();
        private readonly IActionRegistration _registration;
        private readonly ItemDrop.ItemData _sword;

        /// <summary>A skill from another plugin in slot 1 of the active pack, and a sword in hand.</summary>
        public HudTests(HostFixture host)
        {
            host.Reset();
            _host = host;
            if (Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            // The registry must be available: it is used both to register the provider and to
            // assign its action to a slot.
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            _registration = actions.Register(_skill);
            // The two zero indices are the first pack and first slot, which key 1 and the wheel's
            // "PACK 1 / 1" header refer to.
            actions.Packs.SetSlotAssignment("hud.loadout", 0, 0, "hud.strike");
            // Equips a separate ItemData taken from Clone, so Dispose can unequip exactly this
            // instance.
            _sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone();
            Player.m_localPlayer.EquipItem(_sword);
        }

        public void Dispose()
        {
            Player.m_localPlayer.UnequipItem(_sword);
            _registration.Dispose();
            // Gives the host 0.1 seconds of running time after the provider is unregistered and
            // before the next test calls Reset.
            _host.Run("wait 0.1");
        }

        /// <summary>
        /// Fake provider with one loadout and one action. TryGetSlotState always fails, so state is
        /// reported only through TryGetActionState, as Cooldown remaining out of a 4-second total.
        /// </summary>
        private sealed class Skill : IActionProvider
        {
            public readonly List<ActionInvocation> Invoked = new List<ActionInvocation>();
            public float Cooldown;
            public string ProviderId => "hud.test";
            public int Priority => 0;
            public IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts() => new[] { new ActionLoadoutDescriptor("hud.loadout", "Hud") };
            public string GetActiveLoadoutId() => "hud.loadout";
            public IReadOnlyList<ActionDescriptor> GetDescriptors() => new[] { new ActionDescriptor("hud.strike", "Strike", "", "", "hud.loadout") };
            public bool TryGetSlotState(int slotIndex, out ActionSlotState state) { state = default; return false; }
            public bool TryGetActionState(string actionId, out ActionSlotState state) { state = new ActionSlotState(0, actionId, true, Cooldown, 4f, 0, 0); return true; }
            /// <summary>
            /// Always succeeds and keeps each call, so tests can check with Assert.Single that an
            /// input fired exactly once.
            /// </summary>
            public ActionInvocationResult Invoke(ActionInvocation invocation) { Invoked.Add(invocation); return ActionInvocationResult.Succeeded(); }
        }

        /// <summary>
        /// Fixed resource with 30 of 60 charge; the native HUD test expects its bar text to read
        /// "30".
        /// </summary>
        private sealed class Touki : IToukiResource
        {
            public bool IsAwakened => true;
            public bool IsMantleActive => false;
            public float CurrentCharge => 30f;
            public float MaxCharge => 60f;
            public float RefillCharge(float amount) => 0f;
            public void ToggleMantle() { }
            public void ExecuteStep() { }
            public float StepCooldownFraction => 0f;
            public float MantleCooldownFraction => 0f;
            public bool IsStepVisible => false;
            public bool CanExecuteStep => false;
        }

        /// <summary>
        /// Fixed armor state with 80 of 100 integrity and key labels V and B, which the native HUD
        /// test looks for once this replaces the Touki resource.
        /// </summary>
        private sealed class Mk : IMkResource
        {
            public bool IsWearingArmor => true;
            public float IntegrityCurrent => 80f;
            public float IntegrityMax => 100f;
            public bool IsHoldingCannon => false;
            public float CannonHeatFraction => 0f;
            public bool IsCannonOverheated => false;
            public bool IsPowered => true;
            public string VariantName => "Mk";
            public bool IsStepAvailable => true;
            public float StepCooldownFraction => 0f;
            public void ExecuteStep() { }
            public string StepKeyLabel => "V";
            public bool IsAutomaticEjectionActive => false;
            public void ToggleAutomaticEjection() { }
            public void ExecuteManualEjection() { }
            public string EjectionKeyLabel => "B";
        }

        /// <summary>
        /// Transform.Find takes a slash-separated path relative to the HUD root and returns null
        /// when nothing matches, so a missing element makes the caller's .gameObject throw.
        /// </summary>
        private static Transform Hud(string path) => global::Hud.instance.transform.Find(path);

        [Fact]
        public void HotbarKeyInvokesTheSkillInItsSlot()
        {
            // The sword is equipped here, so key 1 goes to the skill and not to the item.
            _host.Run("key 1");
            ActionInvocation call = Assert.Single(_skill.Invoked);
            Assert.Equal(("hud.strike", 0, false, ActionInvocationSource.Hotbar), (call.ActionId, call.SlotIndex, call.AltHeld, call.Source));
            // The sword is still equipped, which shows the key press did not also use the hotbar
            // item.
            Assert.True(_sword.m_equipped);
        }

        [Fact]
        public void SkillKeysAndTheLeaseSurviveADisableAndReEnable()
        {
            MTHudPlugin plugin = UnityEngine.Object.FindObjectOfType<MTHudPlugin>();
            // Turning the component off and on runs its disable and enable paths. Key 1 and the
            // lease must still work afterwards.
            plugin.enabled = false;
            plugin.enabled = true;
            _host.Run("key 1");
            Assert.Single(_skill.Invoked);
            MTHudPlugin.ShowHud.Value = false;
            Assert.True(MTFoundationPlugin.TryGetPresentation(out IPresentationLeaseService leases));
            // Checked with no wait, so the lease must be released when the setting changes, not on
            // a later frame.
            Assert.False(leases.HasActivePresenter(PresentationCapability.ActionBar));
            MTHudPlugin.ShowHud.Value = true;
            Assert.True(leases.HasActivePresenter(PresentationCapability.ActionBar));
        }

        [Fact]
        public void AltKeyUsesTheItemAndSkillsWithAltSwapsTheRoles()
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("ShieldIronTower").GetComponent<ItemDrop>().m_itemData);
            ItemDrop.ItemData shield = inventory.GetAllItems().Last();
            // The new shield must sit in the top row, because only that row maps to number keys.
            Assert.Equal(0, shield.m_gridPos.y);
            // The key number is the shield's column plus one. For example, gridPos.x = 2 gives
            // "key 3".
            string key = "key " + (shield.m_gridPos.x + 1);
            try
            {
                // By default Alt plus the item's key equips the item and leaves the skill
                // untouched.
                _host.Run("hold LeftAlt", key, "release LeftAlt");
                Assert.True(shield.m_equipped);
                Assert.Empty(_skill.Invoked);
                MTHudPlugin.SkillsWithAlt.Value = true;
                _host.Run(key);
                // With SkillsWithAlt on, the plain key uses the item again, which unequips the
                // shield equipped above.
                Assert.False(shield.m_equipped);
                Assert.Empty(_skill.Invoked);
                _host.Run("hold LeftAlt", "key 1", "release LeftAlt");
                // With SkillsWithAlt on, Alt+1 now reaches the skill, and the invocation records
                // that Alt was held.
                Assert.True(Assert.Single(_skill.Invoked).AltHeld);
            }
            finally
            {
                MTHudPlugin.SkillsWithAlt.Value = false;
                Player.m_localPlayer.UnequipItem(shield);
                inventory.RemoveItem(shield);
            }
        }

        [Fact]
        public void HotbarLabelsMoveItemsToAltOnlyWhileArmed()
        {
            // While a weapon is held, slot 1's item label becomes "Alt + 1" in 75% rich-text size.
            // After unequipping, that label is gone.
            Assert.Contains("screen: <size=75%>Alt + 1</size>", _host.Run("wait 0.1", "screen"));
            Player.m_localPlayer.UnequipItem(_sword);
            Assert.DoesNotContain("Alt + 1", _host.Run("wait 0.1", "screen"));
        }

        [Fact]
        public void HoldingQShowsTheWheelAndReleasingInvokesTheChosenSkill()
        {
            // Holding Q opens the wheel with a pack header and a release prompt.
            string shown = _host.Run("hold Q", "wait 0.1", "screen");
            Assert.Contains("screen: PACK 1 / 1", shown);
            Assert.Contains("Release Q to use", shown);
            // Moving the mouse by (0, 40) while holding Q selects the entry that shows "Strike".
            Assert.Contains("screen: Strike", _host.Run("mouse 0 40", "wait 0.1", "screen"));
            _host.Run("release Q");
            // Releasing Q invokes the selected skill with the Wheel source, and the wheel then
            // closes.
            Assert.Equal(ActionInvocationSource.Wheel, Assert.Single(_skill.Invoked).Source);
            Assert.DoesNotContain("PACK 1 / 1", _host.Run("screen"));
        }

        [Fact]
        public void DamageNumbersAreDrawnFromThePoolAndDroppedPastTheRange()
        {
            // AddInworldText is non-public, so it is called through reflection. The arguments are
            // text type, world position, distance, text and a flag.
            MethodInfo add = typeof(DamageText).GetMethod("AddInworldText", BindingFlags.Instance | BindingFlags.NonPublic);
            Vector3 player = Player.m_localPlayer.transform.position;
            // The distance argument matches the position offset: 6 units here and 40 units in the
            // next call.
            add.Invoke(DamageText.instance, new object[] { DamageText.TextType.Normal, player + new Vector3(0f, 1f, 6f), 6f, "17", false });
            add.Invoke(DamageText.instance, new object[] { DamageText.TextType.Normal, player + new Vector3(0f, 1f, 40f), 40f, "23", false });
            _host.Run("wait 0.1");
            var shown = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.text == "17").ToArray();
            // Exactly one "17" is shown, in italic, while the "23" placed 40 units away is not
            // drawn.
            Assert.True(Assert.Single(shown).fontStyle.HasFlag(TMPro.FontStyles.Italic));
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>(), t => t.text == "23");
        }

        [Fact]
        public void ReplacingValheimsBarsDrawsOwnBarsAndHidesCombatHints()
        {
            // Before replacement, the game's own combat hint is on screen.
            Assert.Contains("screen: Attack Mouse-1", _host.Run("screen"));
            MTHudPlugin.ReplaceValheim.Value = true;
            try
            {
                string shown = _host.Run("wait 0.1", "screen");
                Assert.Contains("screen: Health", shown);
                // With replacement on, the HUD draws its own health text, 50 / 50 for the test
                // player. It hides HealthPanel but leaves HotKeyBar active.
                Assert.Contains("screen: 50 / 50", shown);
                Assert.DoesNotContain("Attack Mouse-1", shown);
                Assert.False(Hud("HealthPanel").gameObject.activeSelf);
                Assert.True(Hud("HotKeyBar").gameObject.activeSelf);
            }
            finally { MTHudPlugin.ReplaceValheim.Value = false; }
            // Turning replacement off removes the HUD's own health bar and brings HealthPanel
            // back.
            Assert.DoesNotContain("screen: Health", _host.Run("wait 0.1", "screen"));
            Assert.True(Hud("HealthPanel").gameObject.activeSelf);
        }

        [Fact]
        public void FullProfileDrawsItsOwnHotbarDockAndFoods()
        {
            List<Player.Food> foods = Player.m_localPlayer.GetFoods();
            // GetFoods is changed directly. A food with 90 seconds left is listed by the full
            // profile as "2m".
            foods.Add(new Player.Food { m_item = new ItemDrop.ItemData(), m_time = 90f });
            MTHudPlugin.FullHud.Value = true;
            try
            {
                string shown = _host.Run("wait 0.1", "screen");
                // The full profile's own hotbar labels use "Alt+1" without spaces, unlike the "Alt
                // + 1" label on the game's bar.
                Assert.Contains("screen: Alt+1", shown);
                Assert.Contains("screen: R", shown);
                Assert.Contains("screen: 2m", shown);
                // The game's HotKeyBar is hidden while the full profile draws its own, and it
                // returns when the profile is turned off.
                Assert.False(Hud("HotKeyBar").gameObject.activeSelf);
            }
            finally
            {
                MTHudPlugin.FullHud.Value = false;
                // Clears every food in the list, not only the one added above.
                foods.Clear();
            }
            Assert.DoesNotContain("screen: Alt+1", _host.Run("wait 0.1", "screen"));
            Assert.True(Hud("HotKeyBar").gameObject.activeSelf);
        }

        [Fact]
        public void NativeHudShowsSkillCooldownToukiBarAndMkIntegrity()
        {
            _skill.Cooldown = 2f;
            // Saves the current registry values so the finally block can put them back.
            IToukiResource touki = ToukiRegistry.Current;
            IMkResource mk = MkRegistry.Current;
            ToukiRegistry.Current = new Touki();
            try
            {
                _host.Run("wait 0.2");
                // The cooldown fill is remaining over total: 2 / 4 = 0.5.
                Assert.Equal(0.5f, Hud("MT_SkillRow/MT_Skill_1/MT_Cooldown").GetComponent<Image>().fillAmount);
                Assert.Equal("30", Hud("MT_ToukiBar/EitrText").GetComponent<TMPro.TMP_Text>().text);
                MkRegistry.Current = new Mk();
                string shown = _host.Run("wait 0.2", "screen");
                // Once an armor resource is present, the same text element shows integrity (80) in
                // place of the charge (30).
                Assert.Equal("80", Hud("MT_ToukiBar/EitrText").GetComponent<TMPro.TMP_Text>().text);
                Assert.Contains("screen: V", shown);
                Assert.Contains("screen: B", shown);
            }
            finally
            {
                ToukiRegistry.Current = touki;
                MkRegistry.Current = mk;
            }
        }

        [Fact]
        public void ShowHudHoldsTheActionBarLeaseAndTheSkillRow()
        {
            Assert.True(MTFoundationPlugin.TryGetPresentation(out IPresentationLeaseService leases));
            // The lease is held by default after the constructor's Reset.
            Assert.True(leases.HasActivePresenter(PresentationCapability.ActionBar));
            MTHudPlugin.ShowHud.Value = false;
            try
            {
                _host.Run("wait 0.1");
                Assert.False(leases.HasActivePresenter(PresentationCapability.ActionBar));
                // Turning ShowHud off also hides the skill row, not just the lease.
                Assert.False(Hud("MT_SkillRow").gameObject.activeSelf);
            }
            finally { MTHudPlugin.ShowHud.Value = true; }
            // Restoring ShowHud should bring back both the lease and the row after a short wait.
            _host.Run("wait 0.1");
            Assert.True(leases.HasActivePresenter(PresentationCapability.ActionBar));
            Assert.True(Hud("MT_SkillRow").gameObject.activeSelf);
        }
    }
}
