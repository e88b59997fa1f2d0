/*
 * Draws a strip of circular icons to the right of screen centre for weapon actions the player has
 * prepared and for timed effects that are running. Refresh clears the list and rebuilds it from
 * the session's prepared states, storing icon, id, skill family and single-hit flag in parallel
 * arrays. On each repaint OnGUI expires lapsed preparations and then draws. DrawPrepared places
 * matching actions in a six-wide grid and returns how many slots it used, so DrawActive and
 * DrawFamilyActive continue the same grid from that slot. Every ring is a frame cut from one
 * texture strip that Awake builds, so Awake must run before any drawing.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Techniques;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Techniques.Runtime;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.UI
{
    /// <summary>
    /// Holds the prepared list only between Refresh and Hide; while _session is null, OnGUI picks
    /// up the plugin's current session instead.
    /// </summary>
    internal sealed class PreparedWeaponVisual : MonoBehaviour
    {
        /// <summary>
        /// Knife and spear action ids whose running timers DrawFamilyActive shows; _familyIcons
        /// holds their textures at the same indexes, and the knife_ prefix decides which weapon
        /// kind owns each id.
        /// </summary>
        static readonly string[] FamilyIds = {
            "knife_dance", "knife_deadly_rhythm", "knife_fan", "knife_parry", "knife_veil", "knife_echo", "knife_shadowstep", "knife_venom", "knife_feather",
            "spear_lunge", "spear_vault", "spear_guard", "spear_dragon", "spear_echo", "spear_wall", "spear_tide", "spear_horizon", "spear_air", "spear_water", "spear_fire", "spear_lightning"
        };
        /// <summary>
        /// Key that FamilyTimer uses to look up the knife_feather status effect, computed once; the
        /// other family effects expose their own Hash.
        /// </summary>
        static readonly int FeatherHash = "knife_feather".GetStableHashCode();
        /// <summary>
        /// Prebuilt labels from "0s" to "180s", so DrawSeconds picks a string instead of formatting
        /// one on every repaint.
        /// </summary>
        static readonly string[] Seconds = BuildSeconds();
        /// <summary>
        /// Ids of status effects drawn by DrawActive; their keys go into _timedHashes at the same
        /// indexes, built on the first draw.
        /// </summary>
        static readonly string[] TimedIds = {
            "last_stand", "true_strike", "util_smoke", "util_berserk", "util_breath", "util_last_breath", "air_slash", "supersonic"
        };

        /// <summary>
        /// Parallel arrays for the prepared list, valid only below _count; Add doubles all four
        /// together and uses _icons.Length as their shared capacity.
        /// </summary>
        Texture2D[] _icons = new Texture2D[16];
        string[] _ids = new string[16];
        bool[] _singleHit = new bool[16];
        /// <summary>
        /// SkillType.None here means any melee weapon matches in DrawPrepared.
        /// </summary>
        Skills.SkillType[] _family = new Skills.SkillType[16];
        readonly Texture2D[] _familyIcons = new Texture2D[FamilyIds.Length];
        /// <summary>
        /// Lazily filled icon cache for DrawActive: the first TimedIds.Length entries follow
        /// TimedIds, and the seven extra slots hold guard break (+0), the flow action (+1), flurry
        /// (+2), bastion (+3), finale (+4), still edge (+5) and ravenstep (+6).
        /// </summary>
        readonly Texture2D[] _timedIcons = new Texture2D[TimedIds.Length + 7];

        /// <summary>
        /// The ring strip has RingSteps + 1 frames, each RingSteps pixels square; frame k shows
        /// k/RingSteps of the ring.
        /// </summary>
        const int RingSteps = 48;
        const int Cell = 48;
        Texture2D _rings;

        const int InitialCapacity = 16;
        int _count;
        PRIRONOR.Weapons.Kernel.SwordPlayerSession _session;
        GUIStyle _secondsStyle;
        /// <summary>
        /// Status effect keys parallel to TimedIds, null until the first DrawActive.
        /// </summary>
        int[] _timedHashes;
        /// <summary>
        /// Flow action whose icon currently sits in _timedIcons slot TimedIds.Length + 1; a change
        /// forces that slot to reload.
        /// </summary>
        string _blockIconId;
        GUIStyle _tickStyle;

        internal static GameObject EquippedWeaponRoot(Humanoid humanoid)
            => WeaponEmission.Root(humanoid);

        /// <summary>
        /// Builds the ring strip: 49 frames of 48x48 pixels side by side, so the width is 48 * 49 =
        /// 2352 and a frame starts at column * 48.
        /// </summary>
        void Awake()
        {
            // No GUILayout calls are made, so Unity can skip the layout pass for OnGUI.
            useGUILayout = false;
            const int step = 49;
            const int width = RingSteps * step;
            var pixels = new Color32[width * RingSteps];
            // column runs up to RingSteps inclusive, giving frame 0 (empty) through frame 48
            // (full).
            for (var column = 0; column <= RingSteps; column++)
            {
                for (var row = 0; row < RingSteps; row++)
                {
                    for (var x = 0; x < RingSteps; x++)
                    {
                        // Maps the pixel centre to -1..1 so the radius is measured against half
                        // the cell width.
                        var nx = (x + 0.5f) / RingSteps * 2f - 1f;
                        var ny = (row + 0.5f) / RingSteps * 2f - 1f;
                        var r = Mathf.Sqrt(nx * nx + ny * ny);
                        // Alpha envelope is 1 between radius 0.79 and 0.96 and fades to 0 over
                        // 1/48 of the radius outside that band, which smooths both edges.
                        var edge = Mathf.Clamp01((r - 0.79f) * RingSteps) * Mathf.Clamp01((0.96f - r) * RingSteps);
                        // Atan2(nx, ny) is measured from +y, so with Unity's bottom-up pixel rows
                        // angle 0 is the top and 0.25 the right side; Repeat folds negative angles
                        // into 0..1.
                        var angle = Mathf.Repeat(Mathf.Atan2(nx, ny) / (Mathf.PI * 2f), 1f);
                        // A pixel is kept when its angle is within the frame's fraction; e.g.
                        // column 12 keeps angles up to 0.25, a quarter ring from the top to the
                        // right.
                        var alpha = angle <= column / (float)RingSteps ? (byte)(edge * 255f) : (byte)0;
                        pixels[row * width + column * RingSteps + x] = new Color32(255, 255, 255, alpha);
                    }
                }
            }

            _rings = new Texture2D(width, RingSteps, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            _rings.SetPixels32(pixels);
            // Uploads the pixels once and drops the CPU copy, since they are never read again.
            _rings.Apply(false, true);

            // Loads whatever family icons are available now; Refresh calls it again for any that
            // are still missing.
            CacheFamilyIcons();
        }

        /// <summary>
        /// An early return leaves the list empty, but OnGUI can still draw active effects from the
        /// plugin's session.
        /// </summary>
        internal void Refresh(PRIRONOR.Weapons.Kernel.SwordPlayerSession session)
        {
            Hide();
            if (session == null || session.Player == null || session.Player.IsDead()) return;
            var art = WeaponArtActions.Find(session.WeaponArts.PreparedId);
            if (art != null) Add(art.Id, art.Skill);
            // Fist, spear teleport, volley, cleave and projection entries pass singleHit false so
            // DrawPrepared shows their own charge counts instead of a single mark.
            foreach (var fist in Fists.FistRules.All)
                if (session.Fists.IsPrepared(fist.Id)) Add(fist.Id, Skills.SkillType.Unarmed, false);
            if (session.SpearTeleport.Active) Add("spear_teleport", Skills.SkillType.Spears, false);
            if (session.BowVolley.Prepared) Add("bow_volley", Skills.SkillType.Bows, false);
            if (session.BowGod.IsPrepared) Add("bow_god", Skills.SkillType.Bows);
            if (session.BowRain.IsPrepared) Add("bow_rain", Skills.SkillType.Bows);
            if (session.BowBind.IsPrepared) Add("bow_bind", Skills.SkillType.Bows);
            if (session.BowPiercing.IsPrepared) Add("bow_piercing", Skills.SkillType.Bows);
            if (session.AxeCleave.IsPrepared) Add("axe_cleave", Skills.SkillType.Axes, false);
            if (session.SpearLunge.IsPrepared) Add("spear_lunge", Skills.SkillType.Spears);
            if (session.SpearProjection.PreparedId != null) Add(session.SpearProjection.PreparedId, Skills.SkillType.Spears, false);
            // Deferred weapon attacks take their family from DeferredWeaponAttacks; physical
            // charged arts get singleHit false so DrawPrepared reaches their charge or timer
            // branch.
            foreach (var id in session.PreparedWeaponAttacks.Pending)
                Add(id, DeferredWeaponAttacks.SkillFor(id), !ChargedArtRules.Physical(id));
            // Sword-only techniques need a sword, except wind_thrust, which DrawPrepared checks
            // with UsableWith; all others get None and match any melee weapon.
            if (session.Techniques != null)
                foreach (var id in session.Techniques.Prepared)
                    Add(id, SwordTechniqueCatalog.TryGet(id, out var technique) && technique.RequiresSwordOnly && technique.Id != "wind_thrust" ? Skills.SkillType.Swords : Skills.SkillType.None, false);
            if (session.AirSlash != null && session.AirSlash.Prepared) Add("air_slash", Skills.SkillType.Swords, false);
            // Set after Hide cleared it, so OnGUI draws against the session just read.
            _session = session;
            CacheFamilyIcons();
        }

        /// <summary>
        /// Family and single-hit flag are written before the sprite lookup; when no sprite exists
        /// _count is not advanced, so the next Add overwrites that slot and the action is not
        /// shown.
        /// </summary>
        void Add(string id, Skills.SkillType family, bool singleHit = true)
        {
            if (_count >= _icons.Length)
            {
                var capacity = _icons.Length * 2;
                Array.Resize(ref _icons, capacity);
                Array.Resize(ref _ids, capacity);
                Array.Resize(ref _family, capacity);
                Array.Resize(ref _singleHit, capacity);
            }
            _family[_count] = family;
            _singleHit[_count] = singleHit;
            var sprite = IconService.GetActionSprite(id);
            if (sprite == null) return;
            _icons[_count] = sprite.texture;
            _ids[_count++] = id;
        }

        /// <summary>
        /// Drawing needs a living player who is not teleporting, a visible Hud not hidden by the
        /// user, and no menu, inventory, map, console, text input or focused chat on screen.
        /// </summary>
        static bool CanShow(Player player)
            => player != null && !player.IsDead() && !player.IsTeleporting() && global::Hud.instance != null && global::Hud.instance.IsVisible()
            && !global::Hud.IsUserHidden()
            && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible()
            && (Chat.instance == null || !Chat.instance.HasFocus());

        void OnGUI()
        {
            // OnGUI also runs for input and layout events; drawing happens only on Repaint.
            if (Event.current.type != EventType.Repaint) return;
            if (_session == null) _session = MTSwordPlugin.Current?.Session;
            if (_session == null || !CanShow(_session.Player)) return;
            // Expires lapsed preparations before drawing so one does not linger a frame; _session
            // is checked between calls so that if it is cleared during one, the remaining calls
            // and the drawing are skipped.
            _session.BowVolley.Expire();
            if (_session == null) return;
            _session.SpearProjection.Expire();
            if (_session == null) return;
            _session.Fists.ExpirePreparation();
            _session?.Techniques?.ExpireDue();
            _session?.PreparedWeaponAttacks.ExpireDue();
            if (_session == null) return;
            // count is how many grid slots prepared actions used; active effects continue after
            // them, or from slot 0 when nothing is prepared.
            var count = 0;
            if (_count > 0) count = DrawPrepared();
            DrawActive(count);
        }

        /// <summary>
        /// Draws each stored action either in the main grid, when the held weapon fits its family,
        /// or as a small dimmed icon in a separate row; returns only the main-grid count.
        /// </summary>
        int DrawPrepared()
        {
            var weapon = _session.Player.GetCurrentWeapon();
            // UI scale follows screen height against 1080, limited to 0.7..2; e.g. 1440 gives 1.33
            // and 720 is raised to 0.7.
            var gui = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            var size = 44f * gui;
            var oldColor = GUI.color;
            var techniques = _session.Techniques;
            var n = 0; var infoN = 0;
            for (var i = 0; i < _count; i++)
            {
                var id = _ids[i]; var skill = _family[i];
                // None accepts any melee weapon; a family needs the weapon's own skill type, and
                // bow actions also accept crossbows.
                var matches = skill == Skills.SkillType.None ? SwordActionProvider.IsMeleeWeapon(weapon) : weapon?.m_shared != null && (weapon.m_shared.m_skillType == skill || (skill == Skills.SkillType.Bows && weapon.m_shared.m_skillType == Skills.SkillType.Crossbows));
                if (id == "wind_thrust") matches = techniques.UsableWith(id, weapon);
                if (!matches)
                {
                    var infoSize = size * 0.55f;
                    // Unmatched icons are 55% size, eight per row, placed below the first main row
                    // plus room for its marks.
                    var infoArea = new Rect(Screen.width * 0.5f + 30f * gui + infoN % 8 * (infoSize + 3f * gui), Screen.height * 0.5f + 62f * gui + size + 34f * gui + infoN / 8 * (infoSize + 8f * gui), infoSize, infoSize);
                    infoN++;
                    GUI.color = new Color(0f, 0f, 0f, 0.2f);
                    DrawRing(infoArea, 1f);
                    GUI.color = new Color(0.6f, 0.6f, 0.6f, 0.45f);
                    GUI.DrawTexture(new Rect(infoArea.x + 5f * gui, infoArea.y + 5f * gui, infoSize - 10f * gui, infoSize - 10f * gui), _icons[i], ScaleMode.ScaleToFit, true);
                    DrawEquipTimer(infoArea, id, 0.35f);
                    continue;
                }

                // Main grid has six per row, with rows size + 26*scale apart to leave room for
                // marks and seconds under each ring; e.g. n = 7 is column 1, row 1. Slot uses the
                // same formula.
                var area = new Rect(Screen.width * 0.5f + 30f * gui + n % 6 * (size + 4f * gui), Screen.height * 0.5f + 62f * gui + n / 6 * (size + 26f * gui), size, size);
                n++;
                DrawEquipTimer(area, id, 0.8f);
                var remaining = 0f; var total = 0f;
                var technique = id == "air_slash" ? null : SwordTechniqueCatalog.TryGet(id, out var definition) ? definition : null;
                var cooling = techniques != null && id != "air_slash" && techniques.IsPrepared(id);
                if (cooling) techniques.GetCooldown(id, out remaining, out total);
                // A fist still winding up overrides any cooldown with its preparation time against
                // a fixed 0.45 s total.
                if (_session.Fists.IsPrepared(id) && _session.Fists.PreparationRemaining > 0f) { remaining = _session.Fists.PreparationRemaining; total = 0.45f; }
                // Stamina cost is 16 for air_slash or the technique's cost, then a fist rule or
                // the volley's 18 replaces it.
                var cost = id == "air_slash" ? 16f : technique != null ? technique.StaminaCost : 0f;
                if (FistRules.TryGet(id, out var fistRule)) cost = fistRule.Cost;
                if (id == "bow_volley") cost = 18f;
                // Starved only when off cooldown and the player cannot pay; a zero cost never
                // starves.
                var starved = remaining <= 0f && cost > 0f && _session.Player.GetStamina() < cost;
                // pop falls from 1 to 0 over 0.45 s after techniques.ShortAt for the matching
                // ShortId and shakes the icon sideways by up to 4*scale pixels.
                var pop = techniques != null && techniques.ShortId == id ? Mathf.Clamp01(1f - (float)(Time.timeAsDouble - techniques.ShortAt) / 0.45f) : 0f;
                if (pop > 0f) area.x += Mathf.Sin(Time.time * 60f) * 4f * gui * pop;
                GUI.color = new Color(0f, 0f, 0f, 0.25f);
                DrawRing(area, 1f);
                // The icon is greyed while cooling down or starved.
                GUI.color = remaining > 0f || starved ? new Color(0.55f, 0.55f, 0.55f, 0.65f) : new Color(1f, 1f, 1f, 0.9f);
                GUI.DrawTexture(new Rect(area.x + 8f * gui, area.y + 8f * gui, 28f * gui, 28f * gui), _icons[i], ScaleMode.ScaleToFit, true);
                if (starved)
                {
                    // Amber pulse: the squared sine keeps alpha between 0.55 and 1; the ring shows
                    // stamina against cost, e.g. 9 stamina for a cost of 18 fills half.
                    var stalled = 0.55f + 0.45f * Mathf.Sin(Time.time * 7f) * Mathf.Sin(Time.time * 7f);
                    GUI.color = new Color(1f, 0.78f, 0.15f, Mathf.Max(stalled, pop)); DrawRing(area, Mathf.Clamp01(_session.Player.GetStamina() / cost));
                }
                else
                {
                    GUI.color = new Color(0.9f, 0.76f, 0.48f, 0.85f);
                    // The gold ring drains as remaining falls, except north_wrath and
                    // fist_breaker, which fill up as 1 - remaining/total; with no timer it is
                    // full.
                    DrawRing(area, remaining > 0f && total > 0f ? (id == "north_wrath" || id == "fist_breaker" ? 1f - remaining / total : remaining / total) : 1f);
                    if (id == "north_wrath" && remaining > 0f) DrawSeconds(area, remaining, gui);

                    // A running family timer for the same id draws a blue ring and its seconds
                    // over the gold one.
                    FamilyTimer(id, out var major, out var familyAction, out _);
                    if (major > 0f && familyAction > 0f)
                    {
                        GUI.color = new Color(0.4f, 0.8f, 1f, 0.95f); DrawRing(area, major / familyAction); DrawSeconds(area, major, gui);
                    }
                    // Only the first matching branch draws marks or seconds: specific charge
                    // sources first, then single-hit actions, physical charged arts, air slash,
                    // and finally technique charges.
                    if (_session.Fists.IsPrepared(id))
                        if (_session.Fists.TimedOnly(id)) DrawSeconds(area, _session.Fists.RemainingOf(id), gui);
                        else DrawHitMarks(area, _session.Fists.ChargesOf(id), _session.Fists.MaximumOf(id), gui);
                    else if (id == _session.SpearProjection.PreparedId)
                        DrawHitMarks(area, _session.SpearProjection.Charges, _session.SpearProjection.Maximum, gui);
                    else if (id == "spear_teleport")
                        DrawHitMarks(area, _session.SpearTeleport.Charges, 1, gui);
                    else if (id == "axe_cleave")
                        DrawHitMarks(area, _session.AxeCleave.Charges, _session.AxeCleave.Maximum, gui);
                    else if (id == "bow_volley")
                        DrawHitMarks(area, _session.BowVolley.Charges, _session.BowVolley.Maximum, gui);
                    else if (_singleHit[i])
                        DrawHitMarks(area, 1, 1, gui);
                    else if (ChargedArtRules.Physical(id))
                    {
                        // Arts that ChargedArtRules marks as timed-only draw neither marks nor
                        // seconds here.
                        if (!ChargedArtRules.TimedOnly(id))
                            if (_session.PreparedWeaponAttacks.TimedOnly(id)) DrawSeconds(area, _session.PreparedWeaponAttacks.Remaining(id), gui);
                            else DrawHitMarks(area, _session.PreparedWeaponAttacks.Charges(id), _session.PreparedWeaponAttacks.Maximum(id), gui);
                    }
                    else if (id == "air_slash" && techniques != null && _session.AirSlash != null)
                        DrawHitMarks(area, _session.AirSlash.Charges, techniques.MaxCharges(id), gui);
                    else if (cooling)
                    {
                        var charges = techniques.ChargesOf(id);
                        // A non-positive charge count is shown as full.
                        if (charges <= 0) charges = techniques.MaxCharges(id);
                        DrawHitMarks(area, charges, techniques.MaxCharges(id), gui);
                    }
                }
            }
            // Every draw above changes GUI.color, so the caller's colour is put back.
            GUI.color = oldColor;
            return n;
        }

        /// <summary>
        /// Draws maximum small bars centred under the ring, bright for the first remaining and dark
        /// for the rest, each inside a dark border one scale unit wide.
        /// </summary>
        static void DrawHitMarks(Rect ring, int remaining, int maximum, float scale)
        {
            // maximum is limited to 1..20; above 10 the bars get narrower (3 instead of 5) with 8
            // per row instead of 5. E.g. 3 marks at scale 1 span 3*5 + 2*3 = 21 px and start 10.5
            // px left of centre.
            maximum = Mathf.Clamp(maximum, 1, 20);
            var perRow = Mathf.Min(maximum, maximum > 10 ? 8 : 5);
            var width = (maximum > 10 ? 3f : 5f) * scale;
            var gap = (maximum > 10 ? 2f : 3f) * scale;
            var rowStart = ring.center.x - (perRow * width + (perRow - 1) * gap) * 0.5f;
            for (var i = 0; i < maximum; i++)
            {
                // Every row starts at the same x, so a short last row is left-aligned; rows are
                // 6*scale apart, starting 10*scale below the ring.
                var area = new Rect(rowStart + i % perRow * (width + gap), ring.yMax + (10f + i / perRow * 6f) * scale, width, 3f * scale);
                GUI.color = new Color(0.08f, 0.06f, 0.04f, 0.9f);
                GUI.DrawTexture(new Rect(area.x - scale, area.y - scale, area.width + 2f * scale, area.height + 2f * scale), Texture2D.whiteTexture);
                GUI.color = i < remaining ? new Color(1f, 0.84f, 0.45f, 1f) : new Color(0.32f, 0.28f, 0.22f, 0.85f);
                GUI.DrawTexture(area, Texture2D.whiteTexture);
            }
        }

        /// <summary>
        /// Draws an outer ring, larger than the icon ring, showing how long a preparation stays
        /// equipped; the first matching case draws and returns.
        /// </summary>
        void DrawEquipTimer(Rect area, string id, float alpha)
        {
            if (id == "bow_volley" && _session != null)
            {
                GUI.color = new Color(0.65f, 0.9f, 0.7f, alpha);
                // Volley and teleport rings grow by 5 px per side without scaling; teleport is
                // measured against a fixed 20 s.
                DrawRing(new Rect(area.x - 5f, area.y - 5f, area.width + 10f, area.height + 10f), _session.BowVolley.Remaining / _session.BowVolley.Window);
                return;
            }
            if (id == "spear_teleport" && _session?.SpearTeleport.Active == true)
            {
                GUI.color = new Color(0.7f, 0.85f, 1f, alpha);
                DrawRing(new Rect(area.x - 5f, area.y - 5f, area.width + 10f, area.height + 10f), _session.SpearTeleport.Remaining / 20f);
                return;
            }
            if (id != null && id == _session?.SpearProjection.PreparedId)
            {
                var projectionRemaining = _session.SpearProjection.Remaining;
                GUI.color = new Color(0.65f, 0.85f, 1f, alpha);
                // The projection ring is full when no time is left and shows seconds otherwise.
                DrawRing(new Rect(area.x - 5f, area.y - 5f, area.width + 10f, area.height + 10f), projectionRemaining > 0f ? projectionRemaining / _session.SpearProjection.Window : 1f);
                if (projectionRemaining > 0f) DrawSeconds(area, projectionRemaining, Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f));
                return;
            }
            if (_session?.Fists.IsPrepared(id) == true)
            {
                GUI.color = new Color(0.85f, 0.92f, 1f, alpha * 0.7f);
                DrawRing(new Rect(area.x - 4f, area.y - 4f, area.width + 8f, area.height + 8f), Mathf.Clamp01(_session.Fists.RemainingOf(id) / _session.Fists.WindowOf(id)));
                return;
            }
            var techniques = _session?.Techniques;
            // Physical charged arts use the PreparedWeaponAttacks timer and window, others the
            // technique equip timer; air_slash and unprepared ids get no outer ring.
            var physical = ChargedArtRules.Physical(id) && _session.PreparedWeaponAttacks.IsPrepared(id);
            if (techniques == null || (!physical && !techniques.IsPrepared(id)) || id == "air_slash") return;
            var remaining = physical ? _session.PreparedWeaponAttacks.Remaining(id) : techniques.EquipRemaining(id);
            if (remaining <= 0f) return;
            var overflow = area.width * 0.14f;
            // Turns red in the last 3 s; the ring extends 14% of the icon width beyond each side.
            GUI.color = remaining <= 3f ? new Color(1f, 0.3f, 0.2f, alpha) : new Color(0.85f, 0.92f, 1f, alpha * 0.7f);
            DrawRing(new Rect(area.x - overflow, area.y - overflow, area.width + 2f * overflow, area.height + 2f * overflow), Mathf.Clamp01(remaining / (physical ? _session.PreparedWeaponAttacks.Window(id) : techniques.EquipWindow(id))));
        }

        /// <summary>
        /// Picks the frame nearest to fill, e.g. 0.5 gives step 24, u = 24/49 and width 1/49; a
        /// fill under 1/96 rounds to frame 0 and draws nothing. Out-of-range fills are clamped, so
        /// callers can pass raw ratios.
        /// </summary>
        void DrawRing(Rect area, float fill)
        {
            var step = Mathf.Clamp(Mathf.RoundToInt(fill * RingSteps), 0, RingSteps);
            if (step == 0) return;
            GUI.DrawTextureWithTexCoords(area, _rings, new Rect(step / (float)(RingSteps + 1), 0f, 1f / (RingSteps + 1), 1f), true);
        }

        /// <summary>
        /// Drops icon and id references and resets count and session; _family and _singleHit keep
        /// old values because Add overwrites them before use.
        /// </summary>
        internal void Hide()
        {
            WeaponGlyphPool.Prepare(null, false);
            for (var i = 0; i < _count; i++) { _icons[i] = null; _ids[i] = null; }
            _count = 0;
            _session = null;
        }

        void OnDisable() => Hide();
        /// <summary>
        /// The ring strip was created at runtime, so it is destroyed here rather than left to asset
        /// unloading.
        /// </summary>
        void OnDestroy()
        {
            Hide();
            if (_rings != null) Destroy(_rings);
        }

        static string[] BuildSeconds()
        {
            // 181 entries cover 0..180 s; DrawSeconds clamps larger values to "180s".
            var values = new string[181];
            for (var i = 0; i < values.Length; i++) values[i] = i.ToString(CultureInfo.InvariantCulture) + "s";
            return values;
        }

        /// <summary>
        /// Only null entries are looked up again, so each call retries icons not yet available
        /// without reloading ones already found.
        /// </summary>
        void CacheFamilyIcons()
        {
            for (var i = 0; i < FamilyIds.Length; i++)
            {
                if (_familyIcons[i] != null) continue;
                var sprite = IconService.GetActionSprite(FamilyIds[i]);
                _familyIcons[i] = sprite != null ? sprite.texture : null;
            }
        }

        void DrawSeconds(Rect ring, float remaining, float scale)
        {
            // The style is created on first use because GUI.skin is only available inside OnGUI.
            if (_secondsStyle == null) _secondsStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _secondsStyle.fontSize = UnityEngine.Mathf.RoundToInt(12f * scale);
            GUI.color = Color.white;
            // Rounds up, so 2.1 s shows "3s" and zero or negative time shows "0s".
            GUI.Label(new Rect(ring.x, ring.yMax - 5f * scale, ring.width, 18f * scale), Seconds[UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(remaining), 0, Seconds.Length - 1)], _secondsStyle);
        }

        /// <summary>
        /// Shows running knife or spear family timers after the other active icons, skipping ids
        /// already shown as prepared attacks.
        /// </summary>
        void DrawFamilyActive(ref int n, float scale, float side)
        {
            var weaponKind = _session.Player.GetCurrentWeapon()?.m_shared?.m_skillType ?? Skills.SkillType.None;
            for (var i = 0; i < FamilyIds.Length; i++)
            {
                var id = FamilyIds[i];
                // knife_deadly_rhythm always qualifies; otherwise a knife shows knife_ ids, a
                // spear shows the rest, and any other weapon shows none.
                var owned = id == "knife_deadly_rhythm" || ((weaponKind == Skills.SkillType.Knives || weaponKind == Skills.SkillType.Spears) && (weaponKind == Skills.SkillType.Knives) == id.StartsWith("knife_", System.StringComparison.Ordinal));
                if (!owned || _session.IsPreparedAttack(id)) continue;
                FamilyTimer(id, out var remaining, out var total, out var singleHit);
                if (remaining <= 0f || total <= 0f || _familyIcons[i] == null) continue;
                DrawTimed(ref n, _familyIcons[i], Mathf.Clamp01(remaining / total), scale, side);
                // DrawTimed already advanced n, so n - 1 is the slot just drawn.
                var area = Slot(n - 1, scale, side); DrawSeconds(area, remaining, scale);
                // Shadowstep charges are drawn out of a fixed 3.
                if (id == "knife_shadowstep") DrawHitMarks(area, _session.MasteryArts.ShadowCharges, 3, scale);
                else if (singleHit) DrawHitMarks(area, 1, 1, scale);
            }
        }

        /// <summary>
        /// Leaves zeros when nothing is running; the first matching source wins: knife critical,
        /// the running weapon art, a mastery window, or a status effect.
        /// </summary>
        void FamilyTimer(string id, out float remaining, out float total, out bool singleStrike)
        {
            remaining = 0f; total = 0f; singleStrike = false;
            if (id == "knife_deadly_rhythm")
            {
                remaining = _session.KnifeCritical.Remaining;
                total = _session.KnifeCritical.Duration;
                return;
            }
            if (id == _session.WeaponArts.RunningId)
            {
                remaining = _session.WeaponArts.ActiveRemaining;
                total = _session.WeaponArts.ActiveDuration;
                return;
            }
            MasteryWindow window;
            if (id == "knife_shadowstep") window = MasteryWindow.ShadowStep;
            else if (id == "spear_horizon")
            {
                // Horizon ends at whichever runs out first, the counter window or the mastery
                // window, but its total is the mastery duration.
                remaining = Mathf.Min(_session.CounterRemaining, _session.MasteryArts.Remaining(MasteryWindow.SpearHorizon));
                total = _session.MasteryArts.Duration(MasteryWindow.SpearHorizon); singleStrike = true; return;
            }
            else if (id == "spear_tide") { window = MasteryWindow.SpearTide; singleStrike = true; }
            else
            {
                // Ids with no known effect get key 0 and keep zero time.
                var hash = id == "knife_parry" ? KnifeCounterEffect.Hash : id == "spear_guard" ? SpearGuardEffect.Hash : id == "knife_veil" ? KnifeVeilEffect.Hash : id == "knife_dance" ? KnifeDanceEffect.Hash : id == "knife_feather" ? FeatherHash : 0;
                var status = hash != 0 ? _session.Player.GetSEMan()?.GetStatusEffect(hash) : null;
                if (status != null) { remaining = status.GetRemaningTime(); total = status.m_ttl; singleStrike = id == "knife_parry"; }
                return;
            }
            // Reached only for shadowstep and spear_tide.
            remaining = _session.MasteryArts.Remaining(window); total = _session.MasteryArts.Duration(window);
        }

        /// <summary>
        /// A missing sprite leaves the slot null, so the lookup is retried on later calls.
        /// </summary>
        Texture2D IconFor(int slot, string id)
        {
            if (_timedIcons[slot] == null)
            {
                var sprite = IconService.GetActionSprite(id);
                _timedIcons[slot] = sprite != null ? sprite.texture : null;
            }
            return _timedIcons[slot];
        }

        /// <summary>
        /// Draws running effects in a fixed order from slot start: ravenstep, fist flurry, bastion,
        /// finale charges, TimedIds statuses, still edge, guard break, the flow action, then family
        /// timers.
        /// </summary>
        void DrawActive(int start)
        {
            var effects = _session.Player.GetSEMan();
            if (effects == null) return;
            if (_timedHashes == null)
            {
                _timedHashes = new int[TimedIds.Length];
                for (var i = 0; i < TimedIds.Length; i++)
                {
                    var id = TimedIds[i];
                    // util_smoke uses the feint posture and the named utilities and stances their
                    // own effects; remaining ids such as last_stand are looked up as postures
                    // under their own name.
                    _timedHashes[i] = id == "util_smoke" ? MartialPostureEffect.HashFor("feint")
                        : id == "util_berserk" ? BerserkerEffect.Hash
                        : id == "util_breath" ? BreathEffect.Hash
                        : id == "util_last_breath" ? LastBreathEffect.Hash
                        : id == "air_slash" ? WindStanceEffect.Hash
                        : id == "supersonic" ? SupersonicStanceEffect.Hash
                        : MartialPostureEffect.HashFor(id);
                }
            }
            var gui = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            var size = 44f * gui; var oldColor = GUI.color; var n = start;
            // Ravenstep has no timer, so its ring is full and shows one mark.
            if (_session.RavenStep.Aiming || _session.RavenStep.Active)
            {
                DrawTimed(ref n, IconFor(TimedIds.Length + 6, "knife_ravenstep"), 1f, gui, size);
                DrawHitMarks(Slot(n - 1, gui, size), 1, 1, gui);
            }
            var flurry = _session.Fists.FlurryRemaining;
            if (flurry > 0f)
            {
                DrawTimed(ref n, IconFor(TimedIds.Length + 2, "fist_flurry"), Mathf.Clamp01(flurry / FistRules.FlurryDuration(_session.Fists.Rank)), gui, size);
                DrawHitMarks(Slot(n - 1, gui, size), _session.Fists.FlurryStacks, _session.Fists.FlurryMaxStacks, gui);
            }
            var guard = _session.Fists.GuardRemaining;
            if (guard > 0f) DrawTimed(ref n, IconFor(TimedIds.Length + 3, "fist_bastion"), Mathf.Clamp01(guard / _session.Fists.GuardDuration), gui, size);
            // Finale charges are shown out of 3 only while finale is not already prepared.
            if (_session.Fists.Charges > 0 && !_session.Fists.IsPrepared("fist_finale"))
            {
                DrawTimed(ref n, IconFor(TimedIds.Length + 4, "fist_finale"), 1f, gui, size);
                DrawHitMarks(Slot(n - 1, gui, size), _session.Fists.Charges, 3, gui);
            }
            for (var i = 0; i < TimedIds.Length; i++)
            {
                var id = TimedIds[i];
                // Ids already prepared are shown by DrawPrepared, not repeated here.
                if (_session.IsPreparedAttack(id)) continue;
                var status = effects.GetStatusEffect(_timedHashes[i]);
                // Effects with no lifetime are skipped, which also avoids dividing by zero.
                if (status == null || status.m_ttl <= 0f) continue;
                DrawTimed(ref n, IconFor(i, id), Mathf.Clamp01(status.GetRemaningTime() / status.m_ttl), gui, size);
                if (status is MartialPostureEffect posture && posture.MaxCharges > 0)
                    DrawHitMarks(Slot(n - 1, gui, size), posture.Charges, posture.MaxCharges, gui);
                if (status is BreathEffect breath && breath.BreathsTotal > 0)
                    DrawBreath(Slot(n - 1, gui, size), breath, gui);
            }
            var stillEdge = _session.Techniques?.StillEdge;
            if (stillEdge != null && stillEdge.Remaining > 0f && stillEdge.Duration > 0f)
                DrawTimed(ref n, IconFor(TimedIds.Length + 5, "still_edge"), stillEdge.Remaining / stillEdge.Duration, gui, size);
            var staggerRemaining = _session.GuardBreakUntil - Time.timeAsDouble;
            // Guard break is measured against a fixed 8 s; e.g. 4 s left fills half.
            if (staggerRemaining > 0d) DrawTimed(ref n, IconFor(TimedIds.Length, "util_guard_break"), Mathf.Clamp01((float)staggerRemaining / 8f), gui, size);

            var flow = _session.Flow;
            if (flow != null && flow.IsActive(flow.ActiveId))
            {
                // Clears the cached icon when the flow action changes so IconFor loads the new
                // one.
                if (_blockIconId != flow.ActiveId) { _blockIconId = flow.ActiveId; _timedIcons[TimedIds.Length + 1] = null; }
                var area = Slot(n++, gui, size);
                GUI.color = new Color(0f, 0f, 0f, 0.25f); DrawRing(area, 1f);
                GUI.color = new Color(1f, 1f, 1f, 0.9f);
                var icon = IconFor(TimedIds.Length + 1, flow.ActiveId);
                if (icon != null) GUI.DrawTexture(new Rect(area.x + 8f * gui, area.y + 8f * gui, 28f * gui, 28f * gui), icon, ScaleMode.ScaleToFit, true);
                GUI.color = new Color(0.55f, 0.8f, 1f, 0.85f);
                // Timed flow actions drain over a fixed 30 s; untimed ones show a full ring with
                // charges.
                DrawRing(area, flow.IsTimed ? flow.Remaining / 30f : 1f);
                if (!flow.IsTimed) DrawHitMarks(area, flow.Charges, flow.MaxChargesFor(flow.ActiveId), gui);
            }
            DrawFamilyActive(ref n, gui, size);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Marks breaths left out of the total, then prints the count and time to the next breath,
        /// or "0" when none are left, in cyan over a black copy offset by scale as a shadow.
        /// </summary>
        void DrawBreath(Rect ring, BreathEffect breath, float scale)
        {
            var ticks = breath.BreathsLeft;
            DrawHitMarks(ring, ticks, breath.BreathsTotal, scale);
            if (_tickStyle == null) _tickStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _tickStyle.fontSize = UnityEngine.Mathf.RoundToInt(13f * scale);
            var text = ticks > 0 ? ticks + " · " + breath.NextBreathIn.ToString("0.0") + "s" : "0";
            // The label drops to 24*scale below the ring when there are more than five breaths,
            // since the marks then take a second row.
            var area = new Rect(ring.x - 20f * scale, ring.yMax + (breath.BreathsTotal > 5 ? 24f : 18f) * scale, ring.width + 40f * scale, 18f * scale);
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(area.x + scale, area.y + scale, area.width, area.height), text, _tickStyle);
            GUI.color = new Color(0.6f, 0.95f, 1f, 1f);
            GUI.Label(area, text, _tickStyle);
        }

        /// <summary>
        /// Same grid as the main prepared icons, so n continues the numbering DrawPrepared
        /// returned.
        /// </summary>
        static Rect Slot(int n, float scale, float side)
            => new Rect(Screen.width * 0.5f + 30f * scale + n % 6 * (side + 4f * scale), Screen.height * 0.5f + 62f * scale + n / 6 * (side + 26f * scale), side, side);

        /// <summary>
        /// Draws one active slot and advances n; the ring turns red when fill is at or below 0.1.
        /// </summary>
        void DrawTimed(ref int n, Texture2D icon, float fill, float scale, float side)
        {
            var area = Slot(n++, scale, side);
            GUI.color = new Color(0f, 0f, 0f, 0.25f);
            DrawRing(area, 1f);
            GUI.color = new Color(1f, 1f, 1f, 0.9f);
            if (icon != null) GUI.DrawTexture(new Rect(area.x + 8f * scale, area.y + 8f * scale, 28f * scale, 28f * scale), icon, ScaleMode.ScaleToFit, true);
            GUI.color = fill <= 0.1f ? new Color(1f, 0.3f, 0.2f, 0.9f) : new Color(0.85f, 0.92f, 1f, 0.85f);
            DrawRing(area, fill);
        }
    }
}
