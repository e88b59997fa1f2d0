/*
 * Runs a timed knife buff. The rules decide availability, critical rolls and timing, and the
 * runtime spends stamina, sets the cooldown and adds a status effect. That effect stores an end
 * time and mastery rank on the player's network object and broadcasts it, so every client attaches
 * or releases an orbiting dagger aura. While the buff is on, each qualifying local knife hit
 * schedules a delayed, weaker follow-up hit and a strike animation that is routed to other
 * clients. Critical multipliers are read back from the stored values, so they can be rolled by any
 * machine that sees the attacker's object.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Knives
{
    // Pure timing rule.
    internal static class KnifeDanceAssistRules { internal const float DamageShare = 0.2f, DelaySeconds = .16f; internal const double IntervalSeconds = .12; internal static bool CanAssist(bool active, bool ownHit, double now, double ready) => active && !ownHit && !double.IsNaN(now) && !double.IsInfinity(now) && !double.IsNaN(ready) && !double.IsInfinity(ready) && now >= 0 && ready >= 0 && now >= ready; }

    internal sealed class KnifeDanceAura : MonoBehaviour
    {
        /// <summary>
        /// Lists every attached aura so that ClearAll can tear them all down; OnDestroy removes
        /// each entry.
        /// </summary>
        private static readonly System.Collections.Generic.List<KnifeDanceAura> Active = new System.Collections.Generic.List<KnifeDanceAura>();
        private Player _actor;
        private float _until;
        private KnifeDanceShards _shards;
        private ArcaneAuraParticles _runes;
        /// <summary>
        /// Does nothing on headless builds or with slash effects off. An existing aura only has its
        /// deadline moved, so repeated publishes never stack visuals.
        /// </summary>
        internal static void Attach(Player player, float remaining)
        {
            if (player==null||GUIManager.IsHeadless()||!Presentation.SwordPresentationConfig.SlashEffects) return;
            var aura=player.GetComponent<KnifeDanceAura>(); if (aura!=null) { aura._until=Time.time+remaining; return; }
            aura=player.gameObject.AddComponent<KnifeDanceAura>(); aura._actor=player; aura._until=Time.time+remaining;
            aura._shards=new KnifeDanceShards(player.transform);
            aura._runes=ArcaneAuraParticles.Attach(player.transform,player,new Color(.75f,.4f,1f),float.PositiveInfinity); Presentation.KnifeTrailTint.Set(player,true); Active.Add(aura);
        }
        internal static void Contact(Player player, Vector3 point)
        {
            var aura=player!=null?player.GetComponent<KnifeDanceAura>():null;
            // Strikes are shown only while the aura is enabled and before its deadline; a player
            // without an aura is ignored.
            if (aura!=null&&aura.enabled&&Time.time<aura._until) aura._shards?.Strike(point);
        }
        internal static void Release(Player player)
        {
            var aura=player!=null?player.GetComponent<KnifeDanceAura>():null;
            // Disabling first runs OnDisable at once, hiding the shards and stopping the runes
            // before the deferred Destroy completes at frame end.
            if (aura!=null) { aura.enabled=false; Destroy(aura); }
        }
        internal static void ClearAll()
        {
            // Destroy is deferred, so each OnDestroy Remove runs after the list has already been
            // cleared.
            for (int i=Active.Count-1;i>=0;i--) if (Active[i]!=null) { Active[i].enabled=false; Destroy(Active[i]); }
            Active.Clear();
        }
        private void LateUpdate()
        {
            // Ends itself once the deadline passes or the player dies, teleports or, on the owning
            // client, switches off knives.
            if (_actor==null||_actor.IsDead()||_actor.IsTeleporting()||Time.time>=_until||(_actor.IsOwner()&&_actor.GetCurrentWeapon()?.m_shared?.m_skillType!=Skills.SkillType.Knives)) { enabled=false; Destroy(this); return; }
            // Shard visibility follows the slash-effects setting on every frame.
            _shards?.Update(Presentation.SwordPresentationConfig.SlashEffects);
        }
        private void OnDisable() { _shards?.Update(false); if (_runes!=null) _runes.Stop(); }
        /// <summary>
        /// The trail tint is reset for the actor however the aura ended, including by its own
        /// deadline.
        /// </summary>
        private void OnDestroy() { Active.Remove(this); _shards?.Destroy(); _shards=null; Presentation.KnifeTrailTint.Set(_actor,false); }
    }
    /// <summary>
    /// Carries aura state between clients in two ways. A deadline and a rank are stored on the
    /// player's network object and read by Observe and CriticalMultiplier. Routed calls broadcast
    /// immediate changes and strike visuals.
    /// </summary>
    internal static class KnifeDanceAuraNetwork
    {
        private const string CriticalRankKey = "PRIRONOR.Weapons.KnifeDance.CriticalRank";
        private const string UntilKey = "PRIRONOR.Weapons.KnifeDance.AuraUntil", Rpc = "MT_Weapons_KnifeDanceAura_v1";
        private static ZRoutedRpc _router;
        private const string StrikeRpc = "MT_Weapons_KnifeDanceStrike_v1";
        /// <summary>
        /// Handlers are registered once per routed-RPC instance; a different instance gets them
        /// registered afresh.
        /// </summary>
        internal static void Register() { if (ZRoutedRpc.instance==null||_router==ZRoutedRpc.instance) return; _router=ZRoutedRpc.instance; _router.Register<ZDOID,long>(Rpc,Receive); _router.Register<ZDOID,Vector3>(StrikeRpc,ReceiveStrike); }
        internal static void Hit(Character target, HitData hit)
        {
            var player=Player.m_localPlayer;
            // Only local-owner knife hits with physical damage on a living, hostile, untamed
            // non-player count. Because ready is 0, CanAssist here only rejects a non-finite clock
            // and the buff's own follow-ups, which carry HitMarker, so follow-ups never chain.
            if (player==null||!player.IsOwner()||target==null||hit==null||hit.GetAttacker()!=player||hit.m_skill!=Skills.SkillType.Knives ||
                !KnifeDanceAssistRules.CanAssist(true,hit.m_statusEffectHash==KnifeDanceRuntime.HitMarker,Time.timeAsDouble,0)||hit.m_damage.GetTotalPhysicalDamage()<=0f||
                target.IsDead()||target.IsPlayer()||target.IsTamed()||!BaseAI.IsEnemy(player,target)||
                MTSwordPlugin.Current?.Session?.KnifeDance.IsActive!=true) return;
            MTSwordPlugin.Current.Session.KnifeDance.Assist(target);
            Strike(player,target.GetCenterPoint());
        }
        /// <summary>
        /// Shows the strike locally first and then broadcasts to everyone; receivers drop their own
        /// echo.
        /// </summary>
        internal static void Strike(Player player, Vector3 point) { KnifeDanceAura.Contact(player,point); Register(); if (_router==null) return; Runtime.SwordProfiler.CountRpc(); _router.InvokeRoutedRPC(0L,StrikeRpc,player.GetZDOID(),point); }
        private static void ReceiveStrike(long sender, ZDOID id, Vector3 point)
        {
            if (ZNet.instance==null||sender==ZNet.GetUID()||!Finite(point)) return;
            var entry=ZNetScene.instance!=null?ZNetScene.instance.FindInstance(id):null;
            var netView=entry!=null?entry.GetComponent<ZNetView>():null;
            // Accepts a strike only from the client that owns the named player, and only within 64
            // units of that player's position.
            if (netView?.GetZDO()==null||netView.GetZDO().GetOwner()!=sender||(point-entry.transform.position).sqrMagnitude>64*64f) return;
            KnifeDanceAura.Contact(entry.GetComponent<Player>(),point);
        }
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x)&&!float.IsInfinity(v.x)&&!float.IsNaN(v.y)&&!float.IsInfinity(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.z);
        internal static float CriticalMultiplier(Character attacker,HitData hit)
        {
            // A result of 1 means no change. Anything but a player's knife hit with a valid,
            // unexpired stored deadline returns it.
            if (!(attacker is Player)||hit==null||hit.m_skill!=Skills.SkillType.Knives||ZNet.instance==null) return 1f;
            var netView=attacker.GetComponent<ZNetView>();
            if (netView==null||!netView.IsValid()||netView.GetZDO().GetLong(UntilKey,0L)<=ZNet.instance.GetTimeSeconds()*1000d) return 1f;
            // Rank defaults to 1 when none is stored. Random.value can return exactly 1, which
            // RollCritical treats as a miss.
            return KnifeDanceRules.RollCritical(netView.GetZDO().GetInt(CriticalRankKey,1),UnityEngine.Random.value);
        }
        internal static void Publish(Player player, bool active, float duration = 20)
        {
            if (!player.IsOwner()) return;
            // Duration is clamped to 0..24 seconds (20 plus 4); an until of 0 marks the aura off.
            duration=Mathf.Clamp(duration,0f,KnifeDanceRules.DurationSeconds+4f);
            long until=active&&ZNet.instance!=null?(long)((ZNet.instance.GetTimeSeconds()+duration)*1000d):0L;
            var zdo=player.GetComponent<ZNetView>();
            if (zdo!=null&&zdo.IsValid())
            {
                if (active)
                {
                    var session=MTSwordPlugin.Current?.Session;
                    // The stored rank is the session's knife mastery only when the session belongs
                    // to this player; otherwise it is 1.
                    int rank=session!=null&&session.Player==player?session.WeaponMastery.Rank(WeaponMasteryKind.Knives):1;
                    zdo.GetZDO().Set(CriticalRankKey,rank);
                }
                zdo.GetZDO().Set(UntilKey,until);
            }
            // Visuals change locally before the broadcast because Receive ignores messages from
            // this client.
            if (active) KnifeDanceAura.Attach(player,duration); else KnifeDanceAura.Release(player);
            Register(); if (_router==null) return; Runtime.SwordProfiler.CountRpc();
            _router.InvokeRoutedRPC(0L,Rpc,player.GetZDOID(),until);
        }
        private static void Receive(long sender, ZDOID id, long until)
        {
            if (ZNet.instance==null||sender==ZNet.GetUID()) return;
            var entry=ZNetScene.instance!=null?ZNetScene.instance.FindInstance(id):null;
            var zdo=entry!=null?entry.GetComponent<ZNetView>():null;
            // Only the owner of that player's network object may change its aura.
            if (zdo==null||!zdo.IsValid()||zdo.GetZDO().GetOwner()!=sender) return;
            Present(entry.GetComponent<Player>(),until);
        }
        /// <summary>
        /// Runs as each player starts, through the patch below, so a client that arrives later sees
        /// an aura already running from the stored deadline.
        /// </summary>
        internal static void Observe(Player player) { var zdo=player.GetComponent<ZNetView>(); if (zdo!=null&&zdo.IsValid()) Present(player,zdo.GetZDO().GetLong(UntilKey,0)); }
        private static void Present(Player player, long until)
        {
            if (player==null||ZNet.instance==null) return;
            // Remaining seconds come from the millisecond deadline; for example, until 130000 at
            // server time 120 gives 10. A value of 0 or less, above 24.5, or a dead player
            // releases the aura, and the attached time is capped at 24.
            double r=until/1000d-ZNet.instance.GetTimeSeconds();
            if (r>0&&r<=KnifeDanceRules.DurationSeconds+4.5&&!player.IsDead()) KnifeDanceAura.Attach(player,(float)System.Math.Min(r,KnifeDanceRules.DurationSeconds+4d));
            else KnifeDanceAura.Release(player);
        }
    }
    [HarmonyPatch(typeof(Player),"Start")] internal static class KnifeDanceAuraObserver { private static void Postfix(Player __instance)=>KnifeDanceAuraNetwork.Observe(__instance); }

    internal static class KnifeDanceRules
    {
        internal const string ActionId = "knife_dance";
        internal const int RequiredRank = 1;
        internal const float StaminaCost = 18f;
        internal const float DurationSeconds = 20f;
        internal const double RecoverySeconds = 10d;
        internal const double CooldownSeconds = 30d;
        internal const float AttackSpeed = 1.35f, AuraRadius = 1.4f;
        /// <summary>
        /// Progress maps the clamped rank 1..7 onto 0..1. Rank 4 gives 0.5, for chance 0.225 and
        /// multiplier 2.5; rank 7 gives 0.30 and 3.
        /// </summary>
        internal static float CriticalChance(int rank) => .15f+.15f*CriticalProgress(rank);
        internal static float CriticalMultiplier(int rank) => 2f+CriticalProgress(rank);
        /// <summary>
        /// A non-finite roll or one outside [0,1) never crits. A roll below the chance returns the
        /// multiplier; otherwise the result is 1.
        /// </summary>
        internal static float RollCritical(int rank,float roll)=>Finite(roll)&&roll>=0&&roll<1?(roll<CriticalChance(rank)?CriticalMultiplier(rank):1f):1f;
        private static float CriticalProgress(int rank)=>(System.Math.Max(1,System.Math.Min(7,rank))-1)/6f;
        internal static KnifeDanceAvailability Evaluate(bool knifeEquipped, int rank, float stamina, double now, double availableAt, bool prepared)
        {
            // Checks run in a fixed order and the first failure is reported: weapon, invalid
            // input, rank, already active, cooldown, stamina.
            if (!knifeEquipped) return KnifeDanceAvailability.WrongWeapon;
            if (!Finite(now)||!Finite(availableAt)||!Finite(stamina)||now<0||availableAt<0||rank<0) return KnifeDanceAvailability.InvalidState;
            if (rank<RequiredRank) return KnifeDanceAvailability.NotLearned;
            if (prepared) return KnifeDanceAvailability.AlreadyPrepared;
            if (now<availableAt) return KnifeDanceAvailability.Cooldown;
            if (stamina<StaminaCost) return KnifeDanceAvailability.InsufficientStamina;
            return KnifeDanceAvailability.Ready;
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
    internal sealed class KnifeDanceRuntime : System.IDisposable
    {
        /// <summary>
        /// Stamps follow-up hits so that they are excluded from spawning further assists.
        /// </summary>
        internal static readonly int HitMarker = "PRIRONOR.Sword.KnifeDance".GetStableHashCode();
        internal KnifeDanceRuntime(SwordPlayerSession session) { _session=session; }
        /// <summary>
        /// The buff counts as active exactly while the status effect is on the session's player, so
        /// expiry or removal of that effect ends it.
        /// </summary>
        internal bool IsActive => !_disposed && _session.Player!=null && _session.Player.GetSEMan()!=null && _session.Player.GetSEMan().HaveStatusEffect(KnifeDanceEffect.Hash);
        internal float CooldownRemaining => Mathf.Max(0f,(float)(_availableAt-Time.timeAsDouble));
        internal KnifeDanceAvailability Availability
        {
            get
            {
                var player=_session.Player;
                // Only the live local owner can use the buff.
                if (_disposed||player==null||player!=Player.m_localPlayer||!player.IsOwner()||player.IsDead()) return KnifeDanceAvailability.InvalidState;
                bool knifeEquipped=player.GetCurrentWeapon()?.m_shared?.m_skillType==Skills.SkillType.Knives;
                if (player.IsTeleporting()||player.IsStaggering()) return KnifeDanceAvailability.InvalidState;
                // Stamina is the figure from WeaponTalents.Available, and the already-prepared
                // flag is IsActive.
                return KnifeDanceRules.Evaluate(knifeEquipped,_session.WeaponMastery.Rank(WeaponMasteryKind.Knives),global::PRIRONOR.Weapons.Talents.WeaponTalents.Available(player),Time.timeAsDouble,_availableAt,IsActive);
            }
        }
        internal bool TryActivate(out KnifeDanceAvailability result)
        {
            result=Availability;
            if (_disposed||result!=KnifeDanceAvailability.Ready) return false;
            // Bumping the generation discards follow-up hits still waiting from any earlier
            // activation.
            _generation++;
            var player=_session.Player;
            player.UseStamina(WeaponTalents.Cost(player,KnifeDanceRules.StaminaCost));
            // The next allowed time comes from AfterWindow, which combines the talent-adjusted
            // duration, the recovery time and the talent cooldown.
            _availableAt=Time.timeAsDouble+WeaponTalentTimingRules.AfterWindow(WeaponTalents.Duration(player,KnifeDanceRules.DurationSeconds),KnifeDanceRules.RecoverySeconds,global::PRIRONOR.Weapons.Talents.WeaponTalents.For(player).Cooldown);
            _session.TrainWeapon(WeaponMasteryKind.Knives,3);
            var aura=player.GetSEMan()?.AddStatusEffect(KnifeDanceEffect.Hash,true);
            if (aura!=null) aura.m_ttl=WeaponTalents.Duration(player,KnifeDanceRules.DurationSeconds);
            var forward=player.transform.forward;
            // Falls back to world forward when the player's forward vector is too short.
            KnifeDanceVfxRpc.Broadcast(player.transform.position+Vector3.up*1.1f,forward.sqrMagnitude>.5f?forward:Vector3.forward,KnifeDanceRules.AuraRadius,NextExecutionId(),0);
            _session.RefreshPreparationVisual();
            return true;
        }
        internal void Swing()
        {
            // Skipped on a frame where Assist already recorded a contact, so a landed hit does not
            // also send a strike. Otherwise the strike aims 3.5 units ahead along the look
            // direction.
            if (!IsActive||_contactFrame==Time.frameCount) return;
            var player=_session.Player; var weapon=player.GetCurrentWeapon(); if (weapon?.m_shared?.m_skillType!=Skills.SkillType.Knives) return;
            KnifeDanceAuraNetwork.Strike(player,player.GetCenterPoint()+player.GetLookDir()*3.5f);
        }
        internal void Assist(Character target)
        {
            _contactFrame=Time.frameCount;
            // The contact frame is recorded before the rate check, so even rate-limited contacts
            // suppress the strike sent by Swing. Assists start at least 0.12 s apart.
            if (!KnifeDanceAssistRules.CanAssist(IsActive,false,Time.timeAsDouble,_nextAssistAt)||target==null) return;
            _nextAssistAt=Time.timeAsDouble+KnifeDanceAssistRules.IntervalSeconds;
            var weapon=_session.Player.GetCurrentWeapon();
            if (weapon?.m_shared?.m_skillType!=Skills.SkillType.Knives) return;
            // A follow-up deals 20% of the weapon's damage taken now; for example, 40 slash
            // becomes 8. That damage lands after the 0.16 s delay.
            var damage=weapon.GetDamage(); damage.Modify(KnifeDanceAssistRules.DamageShare);
            MTSwordPlugin.Current?.StartCoroutine(AssistHit(target,weapon,damage,_generation));
        }
        private System.Collections.IEnumerator AssistHit(Character target, ItemDrop.ItemData weapon, HitData.DamageTypes damage, long generation)
        {
            yield return AssistDelay;
            var player=_session.Player;
            if (generation!=_generation||!IsActive||player==null||!player.IsOwner()||player.IsDead()||player.IsTeleporting()||player.IsStaggering()||
                player.GetCurrentWeapon()!=weapon||target==null||target.IsDead()||target.IsPlayer()||target.IsTamed()||!BaseAI.IsEnemy(player,target)) yield break; // Delay revalidates owner, liveness, weapon, and physical hostility.
            var point=target.GetCenterPoint(); var origin=player.GetCenterPoint();
            // The follow-up is dropped beyond 32 units, or when the listed layers block the line
            // from the player's center to the target's; triggers are ignored.
            if ((point-origin).sqrMagnitude>32*32f||Physics.Linecast(origin,point,AssistObstacleMask,QueryTriggerInteraction.Ignore)) yield break;
            var hit=new HitData { m_damage=damage, m_point=point, m_dir=(point-origin).normalized, m_skill=Skills.SkillType.Knives, m_statusEffectHash=HitMarker, m_blockable=true, m_dodgeable=true };
            hit.SetAttacker(player);
            // The hit gets a fresh execution id and passes through the talent hooks before it is
            // applied.
            BasicAttackClassification.MarkDerived(hit,NextExecutionId());
            WeaponTalents.Hit(player,target,hit,true);
            target.Damage(hit);
            Presentation.KnifeAttackAudio.Play(player,point);
        }
        internal void Cancel()
        {
            // The generation bump discards pending follow-ups, and removing the effect ends the
            // buff.
            _generation++;
            _session.Player?.GetSEMan()?.RemoveStatusEffect(KnifeDanceEffect.Hash,true);
            _session.RefreshPreparationVisual();
        }
        private static long _nextExecutionId;
        private static long NextExecutionId()
        {
            long id = System.Threading.Interlocked.Increment(ref _nextExecutionId);
            // On overflow the counter restarts at 1, so ids stay positive.
            if (id > 0) return id;
            System.Threading.Interlocked.Exchange(ref _nextExecutionId, 1L);
            return 1L;
        }
        /// <summary>
        /// A second call does nothing, and only the owner removes the effect.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed=true; _generation++; var player=_session.Player; if (player!=null&&player.IsOwner()) player.GetSEMan()?.RemoveStatusEffect(KnifeDanceEffect.Hash,true); }
        private readonly SwordPlayerSession _session;
        private double _availableAt, _nextAssistAt;
        private static readonly WaitForSeconds AssistDelay=new WaitForSeconds(KnifeDanceAssistRules.DelaySeconds);
        private long _generation;
        private int _contactFrame=-1;
        private bool _disposed;
        /// <summary>
        /// Lists the layers that block a follow-up's line of sight.
        /// </summary>
        private static readonly int AssistObstacleMask = LayerMask.GetMask("Default","static_solid","piece","terrain");
    }

    // Self-applied buff preventing duplicate bursts and owning the sustained aura.
    internal sealed class KnifeDanceEffect : StatusEffect
    {
        internal static readonly int Hash="MT_Weapons_KnifeDance_v1".GetStableHashCode();
        internal const string EffectName="MT_Weapons_KnifeDance_v1";
        /// <summary>
        /// Fixes the ttl from talents and publishes the aura as active for that many seconds.
        /// </summary>
        public override void Setup(Character character) { base.Setup(character); var player=character as Player; if (player!=null) { m_ttl=WeaponTalents.Duration(player,KnifeDanceRules.DurationSeconds); KnifeDanceAuraNetwork.Publish(player,true,m_ttl); } }
        /// <summary>
        /// Publishing the aura as off releases it locally and tells the other clients.
        /// </summary>
        public override void Stop() { var player=m_character as Player; if (player!=null) KnifeDanceAuraNetwork.Publish(player,false); base.Stop(); }
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // On the owner, switching off knives pushes elapsed time past the ttl, so the effect
            // runs out.
            if (m_character!=null&&m_character.IsOwner()&&m_character is Humanoid humanoid&&
                humanoid.GetCurrentWeapon()?.m_shared?.m_skillType!=Skills.SkillType.Knives) m_time=m_ttl+1f;
        }
    }
}
