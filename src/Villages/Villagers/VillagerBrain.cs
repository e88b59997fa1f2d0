/*
 * Puts each villager under the foundation's NPC intent system and runs its daily routine, its
 * safety behaviour and its player interaction. When enabled, it registers three intent providers
 * (forced return, alert and routine) for its MonsterAI, and it joins the static Active list once
 * all three are registered. Their states steer the AI by moving a private target GameObject to a
 * spot that is offset from the villager's home and setting that object as the AI's follow target.
 * The routine state also equips work tools and drives held postures and gestures. Home is read
 * from the ZDO the first time it is needed and then cached. Release undoes all registration state
 * and runs on disable, on destroy, on death and when registration fails.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Villages.Villagers
{
    internal sealed class VillagerBrain : MonoBehaviour, global::Interactable, global::Hoverable
    {
        private readonly NpcSurvivalMotor _hide = new NpcSurvivalMotor();
        [SerializeField] private VillagerRole _role;
        private MonsterAI _ai;
        private Character _character;
        private ZNetView _view;
        private GameObject _target;
        private IDisposable _returnLease;
        private IDisposable _safetyLease;
        private IDisposable _routineLease;

        /// <summary>
        /// Refuses hold or alt use, any user that is not the local player, a dead player, and a
        /// missing or dead villager body. Otherwise the result is whether the dialogue window
        /// singleton exists and its Open call succeeds.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || alt || !(user is Player player) || player != Player.m_localPlayer || player.IsDead() ||
                _character == null || _character.IsDead())
            {
                return false;
            }

            var window = Dialogue.VillagerDialogueWindow.Instance;
            return window != null && window.Open(this, player);
        }

        /// <summary>
        /// Using an item on a villager is always refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Returns an empty string for a missing or dead body, so no prompt shows. The $KEY_Use
        /// token is only resolved when the game's Localization instance exists; otherwise the raw
        /// text is returned.
        /// </summary>
        public string GetHoverText()
        {
            if (_character == null || _character.IsDead())
                return string.Empty;
            var text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                       Localization.Tr.Get("ask_work");
            return global::Localization.instance == null
                ? text
                : global::Localization.instance.Localize(text);
        }

        /// <summary>
        /// The lookup key is "name_" followed by the role key from VillagerRoutineRules.
        /// </summary>
        public string GetHoverName() => Localization.Tr.Get("name_" + VillagerRoutineRules.RoleKey(Role));

        public float GetHoverOffset() => 1.5f;

        internal Character Body => _character;

        /// <summary>
        /// Opens a 30-second shelter window. While it lasts, SafetyProvider can execute and
        /// SafetyState sends the villager to its Rest spot. Held postures are dropped at once so
        /// the villager can move.
        /// </summary>
        internal void AlertShelter()
        {
            _shelterUntil = Time.time + 30f;
            ClearEmotes();
        }

        /// <summary>
        /// _shelterUntil starts at -1, so this is false until AlertShelter has been called.
        /// </summary>
        internal bool IsSheltered => Time.time < _shelterUntil;

        /// <summary>
        /// Prefab name of the tool that was successfully equipped. EquipWorkTool uses it to skip
        /// re-equipping on every tick, and UnequipWorkTool uses it to decide whether to sheathe.
        /// </summary>
        private string _equippedTool;
        /// <summary>
        /// Time.time threshold for the next random gesture. The Gather and Work branches share it.
        /// </summary>
        private float _nextEmoteGesture;
        /// <summary>
        /// Name of the posture currently applied, or null after ClearEmotes. It stops the same
        /// posture from being reapplied on every tick.
        /// </summary>
        private string _currentEmote;

        /// <summary>
        /// Only Woodcutter (AxeStone) and Farmer (Hoe) get a tool. If none is in the inventory, a
        /// clone of the ObjectDB item is added. _equippedTool is set only when EquipItem succeeds,
        /// so a failed attempt is retried on the next call.
        /// </summary>
        private void EquipWorkTool()
        {
            var humanoid = _character as Humanoid;
            if (humanoid == null || ObjectDB.instance == null) return;

            string toolName = null;
            if (_role == VillagerRole.Woodcutter) toolName = "AxeStone";
            else if (_role == VillagerRole.Farmer) toolName = "Hoe";

            if (toolName == null || _equippedTool == toolName) return;

            var inventory = humanoid.GetInventory();
            if (inventory == null) return;

            ItemDrop.ItemData foundItem = null;
            var items = inventory.GetAllItems();
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].m_dropPrefab != null && items[i].m_dropPrefab.name == toolName)
                {
                    foundItem = items[i];
                    break;
                }
            }

            if (foundItem == null)
            {
                var itemPrefab = ObjectDB.instance.GetItemPrefab(toolName);
                if (itemPrefab != null && itemPrefab.GetComponent<ItemDrop>() is {m_itemData: {} itemData})
                {
                    var clonedItem = itemData.Clone();
                    // Setting the drop prefab lets the name-based inventory search find this item
                    // next time, so another copy is not added.
                    clonedItem.m_dropPrefab = itemPrefab;
                    if (inventory.AddItem(clonedItem))
                        foundItem = clonedItem;
                }
            }

            if (foundItem != null && humanoid.EquipItem(foundItem, false))
                _equippedTool = toolName;
        }

        /// <summary>
        /// Does nothing unless a tool was recorded. It then forgets the tool so the next Work tick
        /// equips it again.
        /// </summary>
        private void UnequipWorkTool()
        {
            if (_equippedTool != null && _character is Humanoid humanoid)
            {
                NpcWeaponReadiness.Sheathe(humanoid);
                _equippedTool = null;
            }
        }

        /// <summary>
        /// Called on every routine tick. A sqrMagnitude threshold of 3.5 means about 1.87 m from
        /// the target spot. Farther away than that, all postures are cleared so the villager walks
        /// normally.
        /// </summary>
        private void UpdateActivityEmotes(VillagerActivity activity)
        {
            if (_character == null || _character.IsDead() || _target == null) return;

            var anim = _character.GetComponent<ZSyncAnimation>();
            if (anim == null) return;
            if ((_character.transform.position - _target.transform.position).sqrMagnitude >= 3.5f)
            {
                ClearEmotes(anim);
                return;
            }

            switch (activity)
            {
                case VillagerActivity.Rest:
                    UnequipWorkTool();
                    // A villager that is already sitting is left seated rather than being switched
                    // to the bed pose.
                    if (_currentEmote != "attach_bed" && _currentEmote != "emote_sit")
                    {
                        ClearEmotes(anim);
                        anim.SetBool("attach_bed", true);
                        _currentEmote = "attach_bed";
                    }
                    break;
                case VillagerActivity.Gather:
                    UnequipWorkTool();
                    // Kneeling is also accepted as already seated, so only other postures are
                    // replaced with a sit.
                    if (_currentEmote != "emote_sit" && _currentEmote != "emote_kneel")
                    {
                        ClearEmotes(anim);
                        NpcPosture.Hold(anim, "emote_sit");
                        _currentEmote = "emote_sit";
                    }
                    if (Time.time >= _nextEmoteGesture)
                    {
                        // One of the three gestures fires every 10 to 25 seconds while gathering.
                        _nextEmoteGesture = Time.time + UnityEngine.Random.Range(10f, 25f);
                        string[] emotes = { "emote_toast", "emote_laugh", "emote_cheer" };
                        anim.SetTrigger(emotes[UnityEngine.Random.Range(0, emotes.Length)]);
                    }
                    break;
                case VillagerActivity.Work:
                    EquipWorkTool();
                    // Tool roles swing with the attack trigger every 5 to 10 seconds instead of
                    // holding a posture.
                    if (_role == VillagerRole.Woodcutter || _role == VillagerRole.Farmer)
                    {
                        if (Time.time >= _nextEmoteGesture)
                        {
                            _nextEmoteGesture = Time.time + UnityEngine.Random.Range(5f, 10f);
                            anim.SetTrigger("attack");
                        }
                    }
                    else if (_role == VillagerRole.Innkeeper)
                    {
                        if (_currentEmote != "crafting")
                        {
                            ClearEmotes(anim);
                            anim.SetInt("crafting", 1);
                            _currentEmote = "crafting";
                        }
                    }
                    else if (_currentEmote != "emote_sit")
                    {
                        ClearEmotes(anim);
                        NpcPosture.Hold(anim, "emote_sit");
                        _currentEmote = "emote_sit";
                    }
                    break;
                default:
                    // Any activity without a branch clears all postures.
                    ClearEmotes(anim);
                    break;
            }
        }

        /// <summary>
        /// Fetches the animator when none is passed. If there is neither, _currentEmote is left as
        /// it is. The held posture, bed bool and crafting int are reset together, which undoes
        /// whatever UpdateActivityEmotes applied.
        /// </summary>
        private void ClearEmotes(ZSyncAnimation anim = null)
        {
            if (anim == null && _character != null)
                anim = _character.GetComponent<ZSyncAnimation>();
            if (anim != null)
            {
                NpcPosture.ClearHeld(anim);
                anim.SetBool("attach_bed", false);
                anim.SetInt("crafting", 0);
                _currentEmote = null;
            }
        }

        internal VillagerRole Role
        {
            get => _role;
            set => _role = value;
        }

        /// <summary>
        /// Any of these components may be null; OnEnable returns early in that case.
        /// </summary>
        private void Awake()
        {
            _ai = GetComponent<MonsterAI>();
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Skips registration for a missing AI or body, for a dead villager, or when leases are
        /// already held, which prevents registering twice. If intents are unavailable, the vanilla
        /// MonsterAI keeps control. If any Register call throws, Release disposes the leases that
        /// were already obtained.
        /// </summary>
        private void OnEnable()
        {
            if (_ai == null || _character == null || _dead || _character.IsDead()) return;
            if (_returnLease != null || _safetyLease != null || _routineLease != null) return;
            if (!MTFoundationPlugin.TryGetNpcIntents(out var intents))
            {
                Debug.LogWarning("PRIRONOR Villages: villager could not register its intents; vanilla MonsterAI remains active.");
                return;
            }

            // Release destroys the target, so enabling the component again creates a new one.
            if (_target == null) _target = new GameObject("MT_VillagerTarget");
            // The flag keeps the death handler from being added twice across repeated enables.
            if (!_deathSubscribed)
            {
                _character.m_onDeath += OnDeath;
                _deathSubscribed = true;
            }
            try
            {
                _returnLease = intents.Register(_ai, new ReturnProvider(this));
                _safetyLease = intents.Register(_ai, new SafetyProvider(this));
                _routineLease = intents.Register(_ai, new RoutineProvider(this));
                // The villager joins Active only after all three registrations succeed.
                if (!Active.Contains(this)) Active.Add(this);
            }
            catch (Exception exception)
            {
                Release();
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Prefers the hearth nearest the captured home. It falls back to the hearth nearest the
        /// current position when home is not yet captured or no hearth is found from home. This
        /// getter does not capture home itself.
        /// </summary>
        internal GameObject Market
        {
            get
            {
                var assigned = _homeCaptured ? World.VillageHearth.Nearest(_home) : null;
                return assigned == null
                    ? World.VillageHearth.Nearest(transform.position)
                    : assigned;
            }
        }

        /// <summary>
        /// Release checks each piece before undoing it, so calling it repeatedly from disable,
        /// destroy and death does no harm.
        /// </summary>
        private void OnDisable() => Release();

        private void OnDestroy() => Release();

        /// <summary>
        /// _dead stops a later OnEnable from registering the providers again.
        /// </summary>
        private void OnDeath()
        {
            _dead = true;
            Release();
        }

        private bool _deathSubscribed;
        private bool _dead;

        /// <summary>
        /// The follow target is cleared only if it still points at this villager's own target
        /// object, so a target set elsewhere is kept.
        /// </summary>
        private void Release()
        {
            Active.Remove(this);
            if (_deathSubscribed && _character != null)
            {
                _character.m_onDeath -= OnDeath;
                _deathSubscribed = false;
            }
            if (_ai != null && _target != null && _ai.GetFollowTarget() == _target)
                _ai.SetFollowTarget(null);
            _returnLease?.Dispose();
            _returnLease = null;
            _safetyLease?.Dispose();
            _safetyLease = null;
            _routineLease?.Dispose();
            _routineLease = null;
            if (_target != null)
            {
                Destroy(_target);
                _target = null;
            }
        }

        /// <summary>
        /// True while the AI has a target creature, is alerted, or the body is dead.
        /// </summary>
        internal bool InDanger => _ai != null && (_ai.GetTargetCreature() != null || _ai.IsAlerted() ||
                                                  (_character != null && _character.IsDead()));

        /// <summary>
        /// Uses a day fraction of 0.5 when EnvMan is absent. The property is static, so every
        /// villager sees the same activity at the same moment.
        /// </summary>
        internal static VillagerActivity CurrentActivity
        {
            get => VillagerRoutineRules.Activity(EnvMan.instance != null
                ? EnvMan.instance.GetDayFraction()
                : .5f);
        }

        /// <summary>
        /// Villagers with registered providers; entries are added in OnEnable and removed in
        /// Release.
        /// </summary>
        internal static readonly List<VillagerBrain> Active = new List<VillagerBrain>(16);

        /// <summary>
        /// Negative so IsSheltered starts out false.
        /// </summary>
        private float _shelterUntil = -1f;
        private bool _homeCaptured;
        private Vector3 _home;
        private Quaternion _homeRotation = Quaternion.identity;

        /// <summary>
        /// Network identity of the form "UserID:ID". It is null while the ZNetView is missing or
        /// invalid.
        /// </summary>
        internal string VillagerId
        {
            get
            {
                var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                return zdo == null ? null : zdo.m_uid.UserID + ":" + zdo.m_uid.ID;
            }
        }

        /// <summary>
        /// Reads home position and yaw from the ZDO, defaulting to the current position and yaw. A
        /// villager with no stored home therefore treats where it stands when first asked as home.
        /// Nothing is cached while the view is invalid, which is why callers check _homeCaptured.
        /// </summary>
        private void EnsureHome()
        {
            if (_homeCaptured || _view == null || !_view.IsValid()) return;
            var zdo = _view.GetZDO();
            _home = zdo.GetVec3("mt_village_home", transform.position);
            _homeRotation = Quaternion.Euler(0f, zdo.GetFloat("mt_village_home_yaw", transform.eulerAngles.y), 0f);
            _homeCaptured = true;
        }

        private void FollowSpot(MonsterAI ai, VillagerActivity activity)
        {
            if (ai == null || _target == null) return;
            EnsureHome();
            VillagerRoutineRules.Spot(_role, activity, out var east, out var north);
            // The east/north offset is rotated by the home yaw. For example, with yaw 90 an offset
            // of east 2, north 0 becomes (0, 0, -2) relative to home.
            var destination = _home + _homeRotation * new Vector3(east, 0f, north);
            // The target moves only when it is more than 0.1 m off, and the follow target is
            // reassigned only when it has changed.
            if ((_target.transform.position - destination).sqrMagnitude > .01f)
                _target.transform.position = destination;
            if (ai.GetFollowTarget() != _target) ai.SetFollowTarget(_target);
        }

        /// <summary>
        /// Compares horizontal distance only, because y is zeroed. It returns false without a
        /// context, a character or a captured home. The squared distance is passed to the rule.
        /// </summary>
        private bool IsOutsideLeash(NpcContext context)
        {
            if (context == null || context.Character == null) return false;
            EnsureHome();
            if (!_homeCaptured) return false;
            var fromHearth = context.Character.transform.position - _home;
            fromHearth.y = 0f;
            return VillagerRoutineRules.IsOutsideLeash(fromHearth.sqrMagnitude);
        }

        /// <summary>
        /// Returns true while this method drives movement. With no threat, the motor is reset.
        /// VillagerSafetyRules decides from the villager's and the threat's horizontal distances to
        /// home. Within 2.5 m of home the villager stops and holds; otherwise the motor starts
        /// toward home once and its Tick result is returned.
        /// </summary>
        private bool HideAtHome(MonsterAI ai, float dt)
        {
            var threat = ai != null ? ai.GetTargetCreature() : null;
            if (threat == null || _character == null)
            {
                _hide.Reset();
                return false;
            }
            EnsureHome();
            // Returns false without resetting the motor.
            if (!_homeCaptured) return false;
            var homeDistance = Utils.DistanceXZ(transform.position, _home);
            if (!VillagerSafetyRules.ShouldHide(homeDistance, Utils.DistanceXZ(threat.transform.position, _home)))
            {
                _hide.Reset();
                return false;
            }
            if (homeDistance <= 2.5f)
            {
                _hide.Reset();
                ai.StopMoving();
                return true;
            }
            if (!_hide.Moving) _hide.Begin(_home, 2f);
            return _hide.Tick(ai, _character, dt);
        }

        /// <summary>
        /// Eligible whenever the villager is outside its leash around home.
        /// </summary>
        private sealed class ReturnProvider : INpcIntentProvider
        {
            private readonly VillagerBrain _owner;
            internal ReturnProvider(VillagerBrain owner) { _owner = owner; }
            public NpcIntentKind Kind => NpcIntentKind.ForcedReturn;
            public int Priority => 10;
            public bool CanExecute(NpcContext context) => _owner.IsOutsideLeash(context);
            public INpcState CreateState(NpcContext context) => new ReturnState(_owner);
        }

        /// <summary>
        /// Walks the villager back to its Gather spot on every tick while reporting Vanilla mode.
        /// Update converts that mode through NpcControlRules.AllowsVanilla.
        /// </summary>
        private sealed class ReturnState : INpcControlledState
        {
            private readonly VillagerBrain _owner;
            internal ReturnState(VillagerBrain owner) { _owner = owner; }
            public NpcIntentKind Kind => NpcIntentKind.ForcedReturn;

            public void Enter(NpcContext context)
            {
                _owner.ClearEmotes();
                _owner.FollowSpot(context.Ai, VillagerActivity.Gather);
            }

            public bool Update(NpcContext context, float dt)
                => NpcControlRules.AllowsVanilla(Drive(context, dt));

            public NpcControlMode Drive(NpcContext context, float dt)
            {
                _owner.FollowSpot(context.Ai, VillagerActivity.Gather);
                return NpcControlMode.Vanilla;
            }

            public void Exit(NpcContext context) { }
        }

        /// <summary>
        /// Eligible while the AI has a target, is alerted, or the villager is sheltered.
        /// </summary>
        private sealed class SafetyProvider : INpcIntentProvider
        {
            private readonly VillagerBrain _owner;
            internal SafetyProvider(VillagerBrain owner) { _owner = owner; }
            public NpcIntentKind Kind => NpcIntentKind.Alert;
            public int Priority => 10;

            public bool CanExecute(NpcContext context) => context != null && context.Ai != null &&
                (context.Ai.GetTargetCreature() != null || context.Ai.IsAlerted() || _owner.IsSheltered);

            public INpcState CreateState(NpcContext context) => new SafetyState(_owner);
        }

        /// <summary>
        /// On entry it clears postures. A sheltered villager heads to its Rest spot; otherwise any
        /// follow target is dropped so the vanilla AI can react. Drive reports Owned only while
        /// HideAtHome is moving or holding the villager. Exit resets the motor so the next entry
        /// starts fresh.
        /// </summary>
        private sealed class SafetyState : INpcControlledState
        {
            private readonly VillagerBrain _owner;
            internal SafetyState(VillagerBrain owner) { _owner = owner; }
            public NpcIntentKind Kind => NpcIntentKind.Alert;

            public void Enter(NpcContext context)
            {
                _owner.ClearEmotes();
                if (_owner.IsSheltered)
                {
                    _owner.FollowSpot(context.Ai, VillagerActivity.Rest);
                }
                else if (context.Ai != null && context.Ai.GetFollowTarget() != null)
                {
                    context.Ai.SetFollowTarget(null);
                }
            }

            public bool Update(NpcContext context, float dt)
                => NpcControlRules.AllowsVanilla(Drive(context, dt));

            public NpcControlMode Drive(NpcContext context, float dt)
            {
                if (_owner.HideAtHome(context.Ai, dt)) return NpcControlMode.Owned;
                if (_owner.IsSheltered) _owner.FollowSpot(context.Ai, VillagerActivity.Rest);
                return NpcControlMode.Vanilla;
            }

            public void Exit(NpcContext context) => _owner._hide.Reset();
        }

        /// <summary>
        /// Eligible for any living character that has an AI.
        /// </summary>
        private sealed class RoutineProvider : INpcIntentProvider
        {
            private readonly VillagerBrain _owner;
            internal RoutineProvider(VillagerBrain owner) { _owner = owner; }
            public NpcIntentKind Kind => NpcIntentKind.FollowOrPatrol;
            public int Priority => 10;

            public bool CanExecute(NpcContext context) => context != null && context.Character != null
                && !context.Character.IsDead() && context.Ai != null;

            public INpcState CreateState(NpcContext context) => new RoutineState(_owner);
        }

        /// <summary>
        /// Each tick re-reads the shared activity, moves to its spot and updates postures. Exit
        /// clears postures so other states start from neutral.
        /// </summary>
        private sealed class RoutineState : INpcControlledState
        {
            private readonly VillagerBrain _owner;
            internal RoutineState(VillagerBrain owner) { _owner = owner; }
            public NpcIntentKind Kind => NpcIntentKind.FollowOrPatrol;

            public void Enter(NpcContext context) => _owner.FollowSpot(context.Ai, CurrentActivity);

            public bool Update(NpcContext context, float dt)
                => NpcControlRules.AllowsVanilla(Drive(context, dt));

            public NpcControlMode Drive(NpcContext context, float dt)
            {
                var activity = CurrentActivity;
                _owner.FollowSpot(context.Ai, activity);
                _owner.UpdateActivityEmotes(activity);
                return NpcControlMode.Vanilla;
            }

            public void Exit(NpcContext context) => _owner.ClearEmotes();
        }
    }
}
