using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Monsters.Kernel;
using PRIRONOR.Monsters.Localization;

namespace PRIRONOR.Monsters.MiniBosses
{
    /// <summary>
    /// Runs after default-order scripts, so the base component values it multiplies are already in
    /// place when Start reads them.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class MiniBoss : MonoBehaviour
    {
        public const float LevelRadius = 120f;
        /// <summary>
        /// Keys for per-creature state on the network object, so every client and each later owner
        /// sees the same outcome.
        /// </summary>
        public const string ZDecided = "mt_mj_dec";
        public const string ZRank = "mt_mj_rango";
        public const string ZLevel = "mt_mj_nivel";
        public const string ZGeneration = "mt_mj_gen";
        public const string ZHealth = "mt_mj_vida";
        public const string ZPackMember = "mt_mj_subdito";
        public const string ZPlayerLevel = "mt_nivel_poder";

        public int Rank;
        public float PlayerLevel;
        public int Generation;

        // Winzige Arbeitsmenge: hohe Tierzahlen behalten nur die tatsächlichen Kreaturen.
        private static readonly Dictionary<Character, MiniBoss> Alive = new Dictionary<Character, MiniBoss>();
        /// <summary>
        /// Keyed by network object, which lets the deserialize and owner-change hooks reach the
        /// component; it also holds creatures not yet decided.
        /// </summary>
        private static readonly Dictionary<ZDO, MiniBoss> Watched = new Dictionary<ZDO, MiniBoss>();
        private static readonly Dictionary<ZSyncAnimation, MiniBoss> Animations = new Dictionary<ZSyncAnimation, MiniBoss>();

        private Character _character;
        private bool _dead;
        private float _scale = 1f;
        private float _speed = 1f;
        private float _walk;
        private float _run;
        private float _baseSpeed;
        private bool _fury;
        private Animator _animator;
        private float _animBase = 1f;
        private Vector3 _appliedScale;
        private string _baseName;
        private string _name;
        private ZNetView _view;
        private ZDO _zdo;
        private ZSyncAnimation _syncAnimation;
        private bool _initialized;
        private bool _hadAuthority;

        public int Level => _character != null ? _character.GetLevel() : 1;
        /// <summary>
        /// Removes the rule's health multiplier again, which yields the health the creature would
        /// have without the mini-boss bonus.
        /// </summary>
        public float BaseMaxHealth => _character.GetMaxHealth() / MiniBossRules.ExtraHealth(Rank, Level, PlayerLevel);
        public Vector3 AppliedScale => _appliedScale;

        public static MiniBoss Of(Character c)
        {
            return c != null && Alive.TryGetValue(c, out var boss) ? boss : null;
        }

        /// <summary>
        /// Added to every non-player creature; whether it becomes a mini-boss is settled later, in
        /// InitializeFromState.
        /// </summary>
        public static void Watch(Character c)
        {
            if (c == null || c.IsPlayer() || c.GetComponent<MiniBoss>() != null)
            {
                return;
            }
            c.gameObject.AddComponent<MiniBoss>();
        }

        /// <summary>
        /// Rebuilds the coloured title only when the incoming name differs, because hover names are
        /// asked for every frame.
        /// </summary>
        public string CachedName(string baseName)
        {
            if (_name == null || baseName != _baseName)
            {
                _baseName = baseName;
                _name = Title(baseName, Rank);
            }
            return _name;
        }

        private bool NeverBoss()
        {
            return MonstersConfig.IsExcluded(Utils.GetPrefabName(gameObject))
                || !(GetComponent<BaseAI>() is MonsterAI);
        }

        /// <summary>
        /// Runs once per network object, on the owner only. The decided flag is written first, so
        /// an early return still counts as decided and is never rolled again.
        /// </summary>
        private void Decide(ZDO zdo)
        {
            zdo.Set(ZDecided, true);
            if (!MiniBossRules.CanBe(_character.IsBoss(), _character.IsTamed(), _character.IsPlayer()))
            {
                return;
            }
            if (_character.m_faction == Character.Faction.Players || _character.m_flying
                || _character.InInterior() || NeverBoss() || Utils.GetPrefabName(gameObject).StartsWith("MT_", StringComparison.Ordinal))
            {
                return;
            }

            // Star upgrades for ordinary wild creatures happen here as well; they need level 2 or
            // more and only ever raise the level.
            var power = PlayerLevelNear(transform.position);
            if (_character.GetLevel() >= 2)
            {
                var level = MiniBossRules.WildStarLevel(_character.GetLevel(), power, UnityEngine.Random.value);
                if (level > _character.GetLevel())
                {
                    _character.SetLevel(level);
                }
            }

            if (!MonstersConfig.MiniBossesEnabled || !MiniBossRules.CanSpawn(power) || !MiniBossRules.Roll(UnityEngine.Random.value, MonstersConfig.MiniBossChance))
            {
                return;
            }
            // Spacing check: too close to a player, or too many living mini-bosses inside the
            // configured radius, stops the spawn.
            if (!MiniBossRules.AllowedHere(DistanceToPlayer(transform.position), CountInRadius(transform.position, MonstersConfig.MiniBossRadius)))
            {
                return;
            }

            var rank = MiniBossRules.RankForLevel(power);
            _character.SetLevel(MiniBossRules.ValheimLevel(rank, power, 0));
            zdo.Set(ZRank, rank);
            zdo.Set(ZLevel, power);
            zdo.Set(ZGeneration, 0);
            // Pack members are created while this creature's state is written, so the rank read
            // below is already set.
            SpawnPack(gameObject, rank);
            Announce("miniboss_spawn", 6, _character, rank);
        }

        public static float PlayerLevelNear(Vector3 pos)
        {
            return Shared.Progression.EncounterPower.Near(pos, LevelRadius, ZPlayerLevel);
        }

        public static float OwnLevel(Player player)
        {
            return Shared.Progression.EncounterPower.Own(player);
        }

        /// <summary>
        /// Escorts are tagged as decided and as pack members, so they never roll to become
        /// mini-bosses themselves.
        /// </summary>
        private static void SpawnPack(GameObject boss, int rank)
        {
            if (!MonstersConfig.PackEnabled || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return;
            }
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(boss));
            if (prefab == null)
            {
                return;
            }
            for (int i = 0, n = MiniBossRules.PackSize(rank, MonstersConfig.PackExtra); i < n; i++)
            {
                // A normalized random direction gives a ring 3 to 8 units out. Spots on water or
                // without ground are skipped, so the pack can come out smaller than PackSize.
                var ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 8f);
                var pos = boss.transform.position + new Vector3(ring.x, 0f, ring.y);
                if (!ZoneSystem.instance.GetSolidHeight(pos, out var h, 1000) || h < ZoneSystem.instance.m_waterLevel + 0.3f)
                {
                    continue;
                }
                pos.y = h + 0.3f;
                var follower = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var view = follower.GetComponent<ZNetView>();
                var zdo = view != null ? view.GetZDO() : null;
                if (zdo != null)
                {
                    zdo.Set(ZDecided, true);
                    zdo.Set(ZPackMember, true);
                }
                var character = follower.GetComponent<Character>();
                if (character != null)
                {
                    character.SetLevel(MiniBossRules.PackMemberLevel(rank, UnityEngine.Random.value));
                }
            }
        }

        /// <summary>
        /// Compares squared distances and takes one square root at the end. With no players it
        /// returns the square root of float.MaxValue, which is very large.
        /// </summary>
        public static float DistanceToPlayer(Vector3 pos)
        {
            var best = float.MaxValue;
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null)
                {
                    best = Mathf.Min(best, (players[i].transform.position - pos).sqrMagnitude);
                }
            }
            return Mathf.Sqrt(best);
        }

        public static int CountInRadius(Vector3 pos, float radius)
        {
            var count = 0;
            var sqr = radius * radius;
            foreach (var boss in Alive)
            {
                if (boss.Key != null && !boss.Key.IsDead() && (boss.Key.transform.position - pos).sqrMagnitude <= sqr)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Up to 10 tries at a spot 45 to 60 units away on dry land, where spawn and spacing rules
        /// also hold; false if every try fails.
        /// </summary>
        private static bool ReplacementPoint(Vector3 near, out Vector3 point)
        {
            point = near;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                var direction = UnityEngine.Random.insideUnitCircle;
                // Skips near-zero vectors, whose direction would be unstable once normalized.
                if (direction.sqrMagnitude < 0.01f)
                {
                    continue;
                }
                direction.Normalize();
                var candidate = near + new Vector3(direction.x, 0f, direction.y) * UnityEngine.Random.Range(45f, 60f);
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(candidate, out var height, 1000)
                    || height < ZoneSystem.instance.m_waterLevel + 0.5f)
                {
                    continue;
                }
                candidate.y = height + 0.5f;
                if (!MiniBossRules.CanSpawn(PlayerLevelNear(candidate))
                    || !MiniBossRules.AllowedHere(DistanceToPlayer(candidate), CountInRadius(candidate, MonstersConfig.MiniBossRadius)))
                {
                    continue;
                }
                point = candidate;
                return true;
            }
            return false;
        }

        public static string Title(string baseName, int rank)
        {
            // Title variants are indexed from zero, which is why one is taken from the rank value.
            return "<color=" + MiniBossRules.RankColor(rank) + ">" + Tr.GetAt("miniboss_title", MiniBossRules.Rank(rank) - 1, baseName) + "</color>";
        }

        private static void Announce(string prefix, Character c, int rank)
        {
            var player = Player.m_localPlayer;
            if (player == null || MessageHud.instance == null || Vector3.Distance(player.transform.position, c.transform.position) > 80f)
            {
                return;
            }
            var name = Jotunn.Managers.LocalizationManager.Instance.TryTranslate(c.m_name);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Tr.GetRandom(prefix, Title(name, rank)), 0, null, false, true);
        }

        /// <summary>
        /// The line count is accepted but not used.
        /// </summary>
        private static void Announce(string prefix, int lines, Character c, int rank)
        {
            Announce(prefix, c, rank);
        }

        /// <summary>
        /// Guarded against a second call. Only the owner may create the replacement, so one death
        /// never spawns it twice across clients.
        /// </summary>
        public void OnDeath()
        {
            if (_dead)
            {
                return;
            }
            _dead = true;

            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsOwner() || ZNetScene.instance == null)
            {
                return;
            }
            if (!MonstersConfig.MiniBossesEnabled)
            {
                return;
            }
            if (!MiniBossRules.CanSpawn(PlayerLevelNear(transform.position)))
            {
                return;
            }
            if (!MiniBossRules.Replacement(Generation, MonstersConfig.MaxReplacements, UnityEngine.Random.value, MonstersConfig.ReplacementChance))
            {
                return;
            }
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
            if (prefab == null || !ReplacementPoint(transform.position, out var pos))
            {
                return;
            }

            var fresh = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var replacement = fresh.GetComponent<Character>();
            var view2 = fresh.GetComponent<ZNetView>();
            var zdo2 = view2 != null ? view2.GetZDO() : null;
            if (replacement == null || zdo2 == null)
            {
                return;
            }

            // Takes the lower power of the old spot and the new one, so moving never makes the
            // replacement stronger than both places support.
            var power = Mathf.Min(PlayerLevelNear(transform.position), PlayerLevelNear(pos));
            var rank = MiniBossRules.ReplacementRank(Rank, power);
            // The generation goes up by one, and Replacement weighs it against MaxReplacements,
            // which limits chains of respawns.
            var generation = Generation + 1;
            replacement.SetLevel(MiniBossRules.ValheimLevel(rank, power, generation));
            zdo2.Set(ZDecided, true);
            zdo2.Set(ZRank, rank);
            zdo2.Set(ZLevel, power);
            zdo2.Set(ZGeneration, generation);
            Announce("miniboss_replacement", 3, replacement, rank);
        }

        private void Start()
        {
            // A creature without a Character or a network object cannot carry the state, so the
            // component is removed.
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _zdo = _view != null ? _view.GetZDO() : null;
            if (_character == null || _zdo == null)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            Watched[_zdo] = this;
            InitializeFromState();
        }

        /// <summary>
        /// Re-registers after the object is re-enabled. Alive and Animations are restored only once
        /// the creature has been set up.
        /// </summary>
        private void OnEnable()
        {
            if (_zdo == null || _character == null)
            {
                return;
            }
            Watched[_zdo] = this;
            if (_initialized)
            {
                Alive[_character] = this;
                if (_syncAnimation != null)
                {
                    Animations[_syncAnimation] = this;
                }
            }
            InitializeFromState();
        }

        /// <summary>
        /// ReferenceEquals is used because Unity's == reports destroyed objects as null, which
        /// would leave their dictionary entries behind.
        /// </summary>
        private void OnDisable()
        {
            CancelInvoke(nameof(InitializeFromState));
            if (_zdo != null)
            {
                Watched.Remove(_zdo);
            }
            if (!ReferenceEquals(_character, null))
            {
                Alive.Remove(_character);
            }
            if (!ReferenceEquals(_syncAnimation, null))
            {
                Animations.Remove(_syncAnimation);
            }
        }

        private void OnDestroy()
        {
            OnDisable();
        }

        /// <summary>
        /// Also called again on state updates and owner changes. The first block runs once; the
        /// authority block runs each time ownership is gained.
        /// </summary>
        private void InitializeFromState()
        {
            if (!isActiveAndEnabled || _view == null || !_view.IsValid())
            {
                return;
            }
            var firstAuthority = !_initialized;
            if (!_initialized)
            {
                if (!_zdo.GetBool(ZDecided))
                {
                    // A non-owner waits for the owner's decision to arrive by deserialize before
                    // going further.
                    if (!_view.IsOwner())
                    {
                        return;
                    }
                    Decide(_zdo);
                }

                Rank = _zdo.GetInt(ZRank);
                // Rank 0 means not a mini-bss, so the component removes itself.
                if (Rank <= 0 || NeverBoss())
                {
                    UnityEngine.Object.Destroy(this);
                    return;
                }
                PlayerLevel = _zdo.GetFloat(ZLevel);
                Generation = _zdo.GetInt(ZGeneration);
                _scale = MiniBossRules.ScaleFactor(Rank, IsArmedHumanoid());
                ApplyScale();
                _speed = MiniBossRules.SpeedFactor(Rank);
                // Base speeds are saved before any scaling so SetSpeed always multiplies from the
                // unmodified values.
                _walk = _character.m_walkSpeed;
                _run = _character.m_runSpeed;
                _baseSpeed = _character.m_speed;
                SetSpeed(_speed);
                _character.m_turnSpeed *= _speed;
                _character.m_runTurnSpeed *= _speed;
                _animator = GetComponentInChildren<Animator>();
                _syncAnimation = GetComponent<ZSyncAnimation>();
                _animBase = _animator != null ? _animator.speed : 1f;
                _initialized = true;
                Alive[_character] = this;
                if (_syncAnimation != null)
                {
                    Animations[_syncAnimation] = this;
                }

                if (GetComponent<Presentation.MiniBossPowerView>() == null)
                {
                    gameObject.AddComponent<Presentation.MiniBossPowerView>();
                }
            }

            var authority = _view.IsOwner();
            if (authority && !_hadAuthority)
            {
                // After a handover the animator speed already includes the attack factor, so it is
                // divided out to get the base back.
                if (!firstAuthority && _animator != null)
                {
                    _animBase = _animator.speed / MiniBossRules.AttackFactor(Rank, _fury);
                }
                _hadAuthority = true;
                ApplyScale();
                var saved = _zdo.GetFloat(ZHealth);
                // Max health is recomputed from the base each time; with a saved value, current
                // health is rebalanced to the new max instead of being reset to full.
                var max = _character.GetMaxHealthBase() * MiniBossRules.HealthFactor(Rank, PlayerLevel);
                var healthPercentage = saved > 0f
                    ? MiniBossRules.RebalancedHealth(_character.GetHealth(), _character.GetMaxHealth(), max)
                    : max;
                if (saved != max)
                {
                    _zdo.Set(ZHealth, max);
                }
                _character.SetMaxHealth(max);
                _character.SetHealth(healthPercentage);
                RefreshFury();
                ApplyAnimationSpeed();
            }
            _hadAuthority = authority;
            RefreshFury();
        }

        private bool IsArmedHumanoid()
        {
            if (_character is Humanoid humanoid)
            {
                var current = humanoid.GetCurrentWeapon();
                if (current != null
                    && !(humanoid.m_unarmedWeapon != null && ReferenceEquals(current, humanoid.m_unarmedWeapon.m_itemData)))
                {
                    return true;
                }
                if ((humanoid.m_defaultItems != null && humanoid.m_defaultItems.Length > 0)
                    || (humanoid.m_randomWeapon != null && humanoid.m_randomWeapon.Length > 0)
                    || (humanoid.m_randomSets != null && humanoid.m_randomSets.Length > 0))
                {
                    return true;
                }
            }
            return Tactics.TacticsRules.MatchesPrefix(Utils.GetPrefabName(gameObject), MonstersConfig.ArmedHumanoidPrefixes);
        }

        private void ApplyScale()
        {
            // Computed once from the prefab scale, so scaling again never compounds: a prefab at 1
            // with factor 1.3 always stays 1.3.
            if (_appliedScale == Vector3.zero)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
                _appliedScale = (prefab != null ? prefab.transform.localScale : Vector3.one) * _scale;
            }
            _view.SetLocalScale(_appliedScale);
            if (_view.IsOwner())
            {
                _zdo.Set(ZDOVars.s_scaleHash, _appliedScale);
            }
        }

        private void SetSpeed(float multiplier)
        {
            _character.m_walkSpeed = _walk * multiplier;
            _character.m_runSpeed = _run * multiplier;
            _character.m_speed = _baseSpeed * multiplier;
        }

        internal void RefreshFury()
        {
            if (!_initialized || _character == null || _character.IsDead())
            {
                return;
            }
            var fury = MiniBossRules.Fury(_character.GetHealth(), _character.GetMaxHealth());
            if (fury == _fury)
            {
                return;
            }
            _fury = fury;
            SetSpeed(_speed);
            ApplyAnimationSpeed();
        }

        private void ApplyAnimationSpeed()
        {
            if (_view == null || !_view.IsOwner())
            {
                return;
            }
            if (_syncAnimation != null)
            {
                _syncAnimation.SetSpeed(_animBase);
            }
            else if (_animator != null)
            {
                _animator.speed = _animBase * MiniBossRules.AttackFactor(Rank, _fury);
            }
        }

        /// <summary>
        /// Stores the speed the game requests as the base, then applies the rank and fury factor,
        /// so synced speeds stay correct.
        /// </summary>
        internal static void ModifyAnimationSpeed(ZSyncAnimation animation, ref float speed)
        {
            if (!Animations.TryGetValue(animation, out var boss) || boss == null || boss._view == null || !boss._view.IsOwner())
            {
                return;
            }
            boss._animBase = speed;
            speed *= MiniBossRules.AttackFactor(boss.Rank, boss._fury);
        }

        internal static void ReceivedState(ZDO zdo)
        {
            if (Watched.TryGetValue(zdo, out var boss) && boss != null)
            {
                boss.InitializeFromState();
            }
        }

        /// <summary>
        /// Delayed by a frame through Invoke, so the new owner state is in place before setup runs.
        /// </summary>
        internal static void ChangedOwner(ZDO zdo)
        {
            if (!Watched.TryGetValue(zdo, out var boss) || boss == null || !boss.isActiveAndEnabled)
            {
                return;
            }
            boss.CancelInvoke(nameof(InitializeFromState));
            boss.Invoke(nameof(InitializeFromState), 0f);
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    internal static class MiniBossStateReceivedPatch
    {
        private static void Postfix(ZDO __instance)
        {
            MiniBoss.ReceivedState(__instance);
            Tactics.ShamanEffectRpc.OwnerChanged(__instance);
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwnerInternal))]
    internal static class MiniBossOwnerChangedPatch
    {
        /// <summary>
        /// Saves the previous owner so the postfix reacts only to a real change.
        /// </summary>
        private static void Prefix(ZDO __instance, out long __state)
        {
            __state = __instance.GetOwner();
        }

        private static void Postfix(ZDO __instance, long __state)
        {
            if (__state != __instance.GetOwner())
            {
                MiniBoss.ChangedOwner(__instance);
                Tactics.ShamanEffectRpc.OwnerChanged(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
    internal static class MiniBossHealthChangedPatch
    {
        private static void Postfix(Character __instance)
        {
            MiniBoss.Of(__instance)?.RefreshFury();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
    internal static class MiniBossMaxHealthChangedPatch
    {
        private static void Postfix(Character __instance)
        {
            MiniBoss.Of(__instance)?.RefreshFury();
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetSpeed))]
    internal static class MiniBossAnimationSpeedPatch
    {
        private static void Prefix(ZSyncAnimation __instance, ref float speed)
        {
            MiniBoss.ModifyAnimationSpeed(__instance, ref speed);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class CharacterAwakePatch
    {
        private static void Postfix(Character __instance)
        {
            Tactics.BeastChargeImpact.Attach(__instance);
            Tactics.ShamanEffectRpc.Attach(__instance);
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }
            Armory.MonsterArmory.Prepare(__instance);
            MiniBoss.Watch(__instance);
            Tactics.MonsterTacticsBinding.Attach(__instance);
            Presentation.MonsterBodyShaderView.Ensure(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
    internal static class CharacterSetLevelPatch
    {
        private static void Postfix(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }
            Tactics.MonsterTacticsBinding.Attach(__instance);
        }
    }

    [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
    internal static class LevelEffectsStarClampPatch
    {
        /// <summary>
        /// Levels above the number of visual setups plus one are clamped, so the star display has
        /// an entry for every level.
        /// </summary>
        private static void Prefix(LevelEffects __instance, ref int level)
        {
            if (__instance == null || level <= 3 || __instance.m_levelSetups == null || __instance.m_levelSetups.Count == 0)
            {
                return;
            }
            var maximum = __instance.m_levelSetups.Count + 1;
            if (level > maximum)
            {
                level = maximum;
            }
        }
    }
}
