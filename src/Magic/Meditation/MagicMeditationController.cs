/*
 * Runs the local player's meditation session. Update binds the meditate key to TryStart or Stop,
 * posts a progress message every NoticeSeconds, and hands each whole elapsed second to TickSecond,
 * which trains skills and adds buff seconds. Stop removes the aura, ends the emote by reflection,
 * and grants SE_CalmMind once MinBuffSeconds has built up. Two Harmony postfixes read the static
 * Active flag: one multiplies eitr regen, the other interrupts meditation on damage. Init must run
 * first to bind the key and attach the component.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using UnityEngine;

namespace PRIRONOR.Magic.Meditation;

/// <summary>
/// Meditate to charge mana without a staff: the meditate key starts a
/// <c>sit</c> emote. While meditating the base reserve regenerates faster
/// and the meditation, reserve and control skills train.
/// Stopping after enough accumulated buff time applies
/// <see cref="SE_CalmMind"/>: more base mana and a faster reserve return.
/// </summary>
public sealed class MagicMeditationController : MonoBehaviour
{
    /// <summary>Active instance of the local player, or null.</summary>
    public static MagicMeditationController Instance { get; private set; }

    /// <summary>True while meditating.</summary>
    public static bool Active { get; private set; }

    /// <summary>
    /// Null until Init binds it, and Update then falls back to H.
    /// </summary>
    public static ConfigEntry<KeyCode> MeditateKey { get; internal set; }

    private static readonly int RestedHash = "Rested".GetStableHashCode();

    /// <summary>
    /// Accumulates frame time, so TickSecond fires once per full second regardless of frame rate.
    /// </summary>
    private float _tick;
    private float _meditatedSeconds;
    /// <summary>
    /// Calm Mind seconds earned this session. They become the buff's duration on Stop.
    /// </summary>
    private float _buffSeconds;
    private float _nextNotice;
    /// <summary>
    /// Counts down from 1.2 after start and counts as still sitting, because the sit emote may not
    /// be active on the first frames.
    /// </summary>
    private float _graceTimer;
    private GameObject _aura;
    private Material _auraMaterial;

    internal static void Init(ConfigFile config, GameObject root)
    {
        MeditateKey = config.Bind("Keys", "Meditate", KeyCode.H,
            "Key to start/stop meditating and circulating mana.");

        // Guards against adding a second controller if Init runs more than once on the same root.
        if (root.GetComponent<MagicMeditationController>() == null) root.AddComponent<MagicMeditationController>();
    }

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        // A missing or dead player ends an active session, so Active can't stay set.
        if (player == null || player.IsDead())
        {
            if (Active) Stop(player);
            return;
        }

        KeyCode key = MeditateKey != null ? MeditateKey.Value : KeyCode.H;
        // Key presses are ignored while chat, console, menus, inventory, text input or the map
        // take input.
        bool pressed = key != KeyCode.None && Input.GetKeyDown(key) && CanTakeInput();

        if (!Active)
        {
            if (pressed) TryStart(player);
            return;
        }

        if (_graceTimer > 0f) _graceTimer -= Time.deltaTime;

        if (MagicMeditationRules.ShouldStop(_graceTimer > 0f || player.InEmote() || player.IsSitting(), pressed))
        {
            Stop(player);
            return;
        }

        if (Time.time >= _nextNotice)
        {
            _nextNotice = Time.time + MagicMeditationRules.NoticeSeconds;
            // The first message shows minutes of buff, e.g. 90 buff seconds gives 1.5.
            player.Message(MessageHud.MessageType.Center, _buffSeconds >= MagicMeditationRules.MinBuffSeconds
                ? string.Format(Tr.Get("core_meditating_s_calm_mind_min"), _meditatedSeconds, _buffSeconds / 60f)
                : string.Format(Tr.Get("core_meditating_s_calm_mind_30"), _meditatedSeconds));
        }

        _tick += Time.deltaTime;
        if (_tick < 1f) return;
        // Subtracting 1 rather than zeroing keeps the leftover, e.g. 1.03 leaves 0.03 toward the
        // next tick.
        _tick -= 1f;
        TickSecond(player);
    }

    private static bool CanTakeInput()
    {
        if ((Chat.instance != null && Chat.instance.HasFocus())
            || Console.IsVisible() || Menu.IsVisible()
            || InventoryGui.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen())
            return false;

        return true;
    }

    /// <summary>Meditation tier 1..10 from the real skill (10 per point).</summary>
    internal static int Level(Player p)
    {
        // A hash of 0 means the skill isn't registered, so it counts as skill 0, which is tier 1.
        // Skill 35 gives floor(3.5)+1 = 4, and skill 100 gives 11, which is clamped to 10.
        float skill = p != null && MagicReserveSkill.Meditation != 0
            ? p.GetSkillLevel(MagicReserveSkill.Meditation) : 0f;
        return MagicMeditationRules.Level(skill);
    }

    private void TryStart(Player p)
    {
        // Meditation can't start while airborne, attached, attacking or swimming.
        if (!p.IsOnGround() || p.IsAttached() || p.InAttack() || p.IsSwimming())
        {
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_can_t_meditate_now"));
            return;
        }

        // An existing sit or emote is kept, so meditating while already seated doesn't restart the
        // animation.
        if (!p.IsSitting() && !p.InEmote()) p.StartEmote("sit", oneshot: false);

        Active = true;
        _graceTimer = 1.2f;
        _tick = 0f;
        _meditatedSeconds = 0f;
        _buffSeconds = 0f;
        // The first notice comes one second after starting.
        _nextNotice = Time.time + 1f;
        ShowAura(p);
        p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_meditate_mana_flows_through_body"));
    }

    private void TickSecond(Player p)
    {
        _meditatedSeconds += 1f;

        bool nearFire = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null;
        SEMan se = p.GetSEMan();
        bool rested = se != null && se.HaveStatusEffect(RestedHash);
        // Heat plus Rested gives 1 + 0.5 + 0.25 = 1.75 times XP.
        float mul = MagicMeditationRules.XpMultiplier(nearFire, rested);

        // Sitting trains the three magic reserve skills; Reserve stops
        // gaining once it reaches its cap.
        if (MagicReserveSkill.Meditation != 0)
            p.RaiseSkill(MagicReserveSkill.Meditation, MagicMeditationRules.MeditationXp(mul));

        if (MagicReserveSkill.Reserve != 0)
        {
            float reserveSkill = p.GetSkillLevel(MagicReserveSkill.Reserve);
            // ReserveXp returns 0 once the Reserve skill is 30 or more, so no raise is sent.
            float gain = MagicMeditationRules.ReserveXp(reserveSkill, mul);
            if (gain > 0f) p.RaiseSkill(MagicReserveSkill.Reserve, gain);
        }

        if (MagicReserveSkill.Control != 0)
            p.RaiseSkill(MagicReserveSkill.Control, 0.02f * mul);

        // Adds 2 buff seconds, or 3 near fire, capped at (5 + tier) × 60, e.g. 540 seconds at tier
        // 4.
        _buffSeconds = MagicMeditationRules.AddBuff(_buffSeconds, nearFire,
            MagicMeditationController.Level(p));
    }

    private void Stop(Player p)
    {
        // Clearing Active first makes the regen patch stop boosting at once, even if the player is
        // gone.
        Active = false;
        ClearAura();

        if (p == null) return;
        if (p.InEmote())
        {
            try
            {
                // Traverse calls Player's StopEmote by name through reflection. A failure is only
                // logged, so the buff is still granted.
                Traverse.Create(p).Method("StopEmote").GetValue();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MT.Magic] StopEmote: " + ex.Message);
            }
        }

        // Buff time, not total meditated time, decides the reward: 15 seconds at 2 per second
        // reaches the 30-second threshold.
        if (_buffSeconds >= MagicMeditationRules.MinBuffSeconds)
        {
            SE_CalmMind.Apply(p, _buffSeconds);
            p.Message(MessageHud.MessageType.TopLeft,
                string.Format(Tr.Get("core_calm_mind_min"), _buffSeconds / 60f));
        }
        else
        {
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_meditation_too_short_calm_mind"));
        }
    }

    /// <summary>Interrupts meditation (called when taking damage).</summary>
    public static void Interrupt()
    {
        // Called from the damage patch. A static entry is needed because the patch has no
        // reference to the component.
        if (Active && Instance != null) Instance.Stop(Player.m_localPlayer);
    }

    private void ShowAura(Player p)
    {
        // Only one aura exists per session.
        if (_aura != null) return;

        // If neither shader is found, no aura is made, and meditation goes on without visuals.
        Shader shader = MagicMaterials.FindShader("Legacy Shaders/Particles/Additive")
                     ?? MagicMaterials.FindShader("Sprites/Default");
        if (shader == null) return;

        _aura = new GameObject("MT_MagicMeditationAura");
        _aura.transform.SetParent(p.transform, false);
        _aura.transform.localPosition = Vector3.up * 0.2f;

        ParticleSystem ps = _aura.AddComponent<ParticleSystem>();
        // The new system is halted and cleared so its modules are configured before any emission.
        // Play at the end starts it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.startLifetime = 2.2f;
        main.startSpeed = 0.35f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.75f, 1f, 0.9f), new Color(0.75f, 0.9f, 1f, 0.7f));
        // World space leaves particles behind where they spawned instead of dragging them with the
        // player.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 120;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 22f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.8f;
        shape.rotation = new Vector3(-90f, 0f, 0f);

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        // Alpha rises to full by 20% of the lifetime and fades to zero at death.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) }
        );
        col.color = grad;

        // The material is held here so ClearAura can destroy it along with the aura object.
        _auraMaterial = MagicMaterials.Counted(new Material(shader) { mainTexture = MagicMaterials.Dot() });
        _aura.GetComponent<ParticleSystemRenderer>().sharedMaterial = _auraMaterial;

        Light light = _aura.AddComponent<Light>();
        light.color = new Color(0.5f, 0.75f, 1f);
        light.range = 3f;
        light.intensity = 0.8f;

        ps.Play();
    }

    private void ClearAura()
    {
        if (_aura != null) Destroy(_aura);
        if (_auraMaterial != null) Destroy(_auraMaterial);

        _aura = null;
        _auraMaterial = null;
    }

    private void OnDisable()
    {
        // Disabling the component mid-session ends it properly, including the buff grant.
        if (Active) Stop(Player.m_localPlayer);
    }

    private void OnDestroy()
    {
        // Destroying the component doesn't grant the buff. It only releases the aura and resets
        // the shared static state.
        ClearAura();
        Active = false;
        if (Instance == this) Instance = null;
    }
}

/// <summary>More base regeneration while meditating.</summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
internal static class MeditationEitrRegenPatch
{
    /// <summary>
    /// __0 is the regen value passed to ModifyEitrRegen, which the other status effects also
    /// modify.
    /// </summary>
    private static void Postfix(SEMan __instance, ref float __0)
    {
        if (!MagicMeditationController.Active) return;

        Player p = Player.m_localPlayer;
        // Other characters' SEMan instances share this method, so only the local player's is
        // boosted.
        if (p == null || p.GetSEMan() != __instance) return;

        // Tier 4 multiplies regen by 2 + 4 × 0.2 = 2.8.
        __0 *= MagicMeditationRules.RegenMultiplier(MagicMeditationController.Level(p));
    }
}

/// <summary>Any damage breaks meditation.</summary>
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class MeditationDamageInterruptPatch
{
    private static void Postfix(Character __instance)
    {
        // The postfix runs after ApplyDamage for every character, so it filters to the local
        // player.
        if (__instance == Player.m_localPlayer && MagicMeditationController.Active)
            MagicMeditationController.Interrupt();
    }
}
