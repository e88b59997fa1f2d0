/*
 * Runs the bow volley. Toggle arms a set of charges, and each bow shot fired while prepared
 * becomes a fanned burst of arrows. Calls must come in the order BeginBurst, then Aim once per
 * spawned projectile, then EndBurst. BeginBurst checks stamina and ammo, removes the extra arrows
 * and opens the burst. Aim rotates each projectile into the fan. EndBurst spends a charge, and
 * Cancel starts the cooldown only if some charge was used.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal sealed class BowVolleyRuntime
    {
        private readonly SwordPlayerSession _session;
        private SpearProjectionCharges _charges;
        private double _availableAt, _noticeAt;
        private bool _prepared, _firing;
        private int _arrows, _created;

        internal BowVolleyRuntime(SwordPlayerSession session) => _session = session;
        private Player Player => _session.Player;
        private int Rank => _session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
        /// <summary>
        /// The volley is known from bow mastery rank 2 upward.
        /// </summary>
        internal bool Known => Rank >= 2;
        internal bool Prepared => _prepared;
        internal int Charges => _charges.Left;
        internal int Maximum => _charges.Maximum;
        internal float Remaining => _charges.Remaining(Time.timeAsDouble);
        internal float Window => _charges.Window;
        internal float Cooldown => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));
        internal bool Ready => Known && Cooldown <= 0f && Player != null && !Player.IsDead() && !Player.IsStaggering() && !Player.IsTeleporting() && Player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Bows;

        internal bool Toggle()
        {
            Expire();
            // A call while already prepared acts as the off switch and reports success.
            if (_prepared) { Cancel(); return true; }
            if (!Ready) return false;
            var tuning = WeaponTalentProvider.Instance.ForTree(Player, "weapon.bows");
            _prepared = true;
            _charges.Arm(Rank, tuning.Charges, tuning.Equipped);
            _session.KeepOnlyPreparedAttack("bow_volley");
            return true;
        }

        internal void Expire()
        {
            // Toggle and BeginBurst both call this first, so a lapsed charge window or a lost bow
            // ends preparation before anything else happens.
            if (_prepared && (_charges.Expired(Time.timeAsDouble) || !Ready)) Cancel();
        }

        internal void Cancel()
        {
            if (!_prepared) return;
            // The cooldown is charged only when at least one charge was spent, so cancelling an
            // unused preparation costs nothing.
            if (_charges.Used) _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(Player, Skills.SkillType.Bows, 18f);
            _prepared = _firing = false;
            _charges.Clear();
            _session.RefreshPreparationVisual();
        }

        internal int BeginBurst(ItemDrop.ItemData ammo)
        {
            Expire();
            // _firing blocks a second burst from starting before EndBurst closes the current one.
            if (!_prepared || !Ready || ammo == null || _firing) return 0;
            // Stamina is only checked here. It is spent after the ammo is removed, so an ammo
            // shortfall costs no stamina.
            if (!Player.HaveStamina(WeaponTalents.Cost(Player, 18f))) { global::Hud.instance?.StaminaBarEmptyFlash(); return 0; }
            // Only arrows - 1 extra arrows are counted and removed. For example, if Arrows returns
            // 5, at least 4 matching arrows must be in the inventory.
            int arrows = BowVolleyRules.Arrows(Rank), extra = arrows - 1, available = 0;
            var inventory = Player.GetInventory();
            var items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++) if (Matches(items[i], ammo)) available += items[i].m_stack;
            if (available < extra)
            {
                // The shortage message is throttled to once every 2 seconds.
                if (Time.timeAsDouble >= _noticeAt) { _noticeAt = Time.timeAsDouble + 2d; Player.Message(MessageHud.MessageType.TopLeft, string.Format(Tr.Get("bow_volley_ammo"), arrows)); }
                return 0;
            }
            // Arrows are taken from the end of the item list backward and may span several stacks
            // until extra reaches zero.
            for (int i = items.Count - 1; i >= 0 && extra > 0; i--)
            {
                var item = items[i];
                if (!Matches(item, ammo)) continue;
                int amount = Mathf.Min(extra, item.m_stack);
                inventory.RemoveItem(item, amount);
                extra -= amount;
            }
            Player.UseStamina(WeaponTalents.Cost(Player, 18f));
            _firing = true; _arrows = arrows; _created = 0;
            return arrows;
        }

        /// <summary>
        /// An item matches only with a positive stack and the same drop prefab, quality and variant
        /// as the fired ammo.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, ItemDrop.ItemData ammo) => item.m_stack > 0 && item.m_dropPrefab == ammo.m_dropPrefab && item.m_quality == ammo.m_quality && item.m_variant == ammo.m_variant;

        internal void Aim(Projectile projectile, Character owner, ref Vector3 velocity)
        {
            // At most _arrows projectiles are fanned. Any further projectile from the owner keeps
            // its velocity unchanged.
            if (!_firing || owner != Player || projectile == null || _created >= _arrows) return;
            WeaponTalentProjectile.Attach(projectile, Player);
            // _created is both the fan index and the counter. Velocity is turned about the world
            // up axis by the angle for this index out of _arrows.
            velocity = Quaternion.AngleAxis(BowVolleyRules.Angle(_created++, _arrows), Vector3.up) * velocity;
            // Near-zero velocity is skipped because LookRotation needs a usable direction.
            if (velocity.sqrMagnitude > 0.001f) projectile.transform.rotation = Quaternion.LookRotation(velocity);
        }

        internal void EndBurst()
        {
            if (!_firing) return;
            _firing = false;
            // A burst that produced no projectile spends no charge and trains nothing.
            if (_created <= 0) return;
            _charges.Spend(Time.timeAsDouble);
            _session.TrainWeapon(WeaponMasteryKind.Bows, 1);
            // Spending the last charge ends preparation through Cancel, which starts the cooldown
            // because a charge was used.
            if (_charges.Left == 0) Cancel(); else _session.RefreshPreparationVisual();
        }
    }
}
