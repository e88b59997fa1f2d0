/*
 * Defines a table of potions, registers each one as a cauldron-brewed base that a fermenter turns
 * into the drinkable item, and applies a potion's effect when it is used. Register fills the Id
 * lookup and clones the vanilla mead models through Jotunn. The UseItem patch maps the used item's
 * prefab name through Get to a PotionDef and calls Drink. Drink checks the cooldown for the
 * potion's category, using the same keys as the scrolls, and applies the effect chosen by
 * SpecialType or Category. It then spends the cooldown, after which the patch removes one item.
 * The status effect classes at the end supply the MT_Celeridad speed bonus and the bonus damage
 * for the oil_ entries.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Resources;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Consumables;

public static class MagicPotions
{
    /// <summary>
    /// Id is the drinkable item and BaseId is the cauldron brew that ferments into it; each is
    /// cloned from the vanilla model named beside it. Key builds the localization and icon names.
    /// Category is always the cooldown key, and it also picks the effect when SpecialType is null.
    /// </summary>
    public sealed class PotionDef
    {
        public string Id, BaseId, Key, VanillaModel, VanillaBaseModel, Category, SpecialType;
        public float Amount; public int Stack = 100; public int CauldronLevel = 1;
        public RequirementConfig[] Recipe;
    }

    /// <summary>
    /// The Category or SpecialType of every entry matches a case in Drink. MT_ElixirToki,
    /// MT_PocionCeleridad and the MT_Aceite entries take their effect from SpecialType, while their
    /// Category still decides which cooldown they share.
    /// </summary>
    public static readonly PotionDef[] All =
    {
        new PotionDef { Id = "MT_PocionVidaMenor", BaseId = "MT_BasePocionVidaMenor", Key = "health_minor", Category = "vida", Amount = 35f, VanillaModel = "MeadHealthMinor", VanillaBaseModel = "MeadBaseHealthMinor", Recipe = new[] { R("Raspberry", 10), R("Blueberries", 5), R("Dandelion", 3), R("Honey", 3) } },
        new PotionDef { Id = "MT_PocionVidaMayor", BaseId = "MT_BasePocionVidaMayor", Key = "health_major", Category = "vida", Amount = 70f, CauldronLevel = 2, VanillaModel = "MeadHealthMedium", VanillaBaseModel = "MeadBaseHealthMedium", Recipe = new[] { R("Cloudberry", 10), R("Bloodbag", 3), R("Dandelion", 3), R("Honey", 5) } },
        new PotionDef { Id = "MT_PocionManaMenor", BaseId = "MT_BasePocionManaMenor", Key = "mana_minor", Category = "mana", Amount = 40f, VanillaModel = "MeadEitrMinor", VanillaBaseModel = "MeadBaseEitrMinor", Recipe = new[] { R("Thistle", 5), R("GreydwarfEye", 5), R("Blueberries", 5), R("Honey", 2) } },
        new PotionDef { Id = "MT_PocionManaMayor", BaseId = "MT_BasePocionManaMayor", Key = "mana_major", Category = "mana", Amount = 80f, CauldronLevel = 2, VanillaModel = "MeadEitrMinor", VanillaBaseModel = "MeadBaseEitrMinor", Recipe = new[] { R("Thistle", 5), R("Ectoplasm", 3), R("MushroomYellow", 5), R("Honey", 5) } },
        new PotionDef { Id = "MT_PocionEstaminaMenor", BaseId = "MT_BasePocionEstaminaMenor", Key = "stamina_minor", Category = "estamina", Amount = 50f, VanillaModel = "MeadStaminaMinor", VanillaBaseModel = "MeadBaseStaminaMinor", Recipe = new[] { R("Mushroom", 10), R("Raspberry", 5), R("Honey", 3) } },
        new PotionDef { Id = "MT_PocionEstaminaMayor", BaseId = "MT_BasePocionEstaminaMayor", Key = "stamina_major", Category = "estamina", Amount = 100f, CauldronLevel = 2, VanillaModel = "MeadStaminaMedium", VanillaBaseModel = "MeadBaseStaminaMedium", Recipe = new[] { R("Cloudberry", 10), R("Turnip", 5), R("Honey", 5) } },
        new PotionDef { Id = "MT_Antidoto", BaseId = "MT_BaseAntidoto", Key = "antidote", Category = "limpieza", Amount = 0f, Stack = 50, VanillaModel = "MeadPoisonResist", VanillaBaseModel = "MeadBasePoisonResist", Recipe = new[] { R("Thistle", 5), R("Guck", 2), R("Honey", 3) } },
        new PotionDef { Id = "MT_ElixirToki", BaseId = "MT_BaseElixirToki", Key = "toki_elixir", Category = "mana", SpecialType = "toki", Amount = 40f, Stack = 50, CauldronLevel = 2, VanillaModel = "MeadTasty", VanillaBaseModel = "MeadBaseTasty", Recipe = new[] { R("Cloudberry", 5), R("Thistle", 3), R("Honey", 5) } },
        new PotionDef { Id = "MT_PocionCeleridad", BaseId = "MT_BasePocionCeleridad", Key = "haste", Category = "utilidad", SpecialType = "celeridad", Stack = 50, VanillaModel = "MeadFrostResist", VanillaBaseModel = "MeadBaseFrostResist", Recipe = new[] { R("Dandelion", 5), R("Feathers", 3), R("Honey", 3) } },
        new PotionDef { Id = "MT_AceiteFuego", BaseId = "MT_BaseAceiteFuego", Key = "oil_fire", Category = "utilidad", SpecialType = "aceite_fuego", Stack = 50, VanillaModel = "BarleyWine", VanillaBaseModel = "BarleyWineBase", Recipe = new[] { R("Resin", 5), R("SurtlingCore", 1), R("Coal", 3) } },
        new PotionDef { Id = "MT_AceiteHielo", BaseId = "MT_BaseAceiteHielo", Key = "oil_frost", Category = "utilidad", SpecialType = "aceite_hielo", Stack = 50, CauldronLevel = 2, VanillaModel = "MeadFrostResist", VanillaBaseModel = "MeadBaseFrostResist", Recipe = new[] { R("Resin", 5), R("FreezeGland", 1), R("Coal", 2) } },
        new PotionDef { Id = "MT_AceiteVeneno", BaseId = "MT_BaseAceiteVeneno", Key = "oil_poison", Category = "utilidad", SpecialType = "aceite_veneno", Stack = 50, VanillaModel = "MeadPoisonResist", VanillaBaseModel = "MeadBasePoisonResist", Recipe = new[] { R("Resin", 5), R("Ooze", 2), R("Coal", 2) } },
        new PotionDef { Id = "MT_AceiteEspiritu", BaseId = "MT_BaseAceiteEspiritu", Key = "oil_spirit", Category = "utilidad", SpecialType = "aceite_espiritu", Stack = 50, CauldronLevel = 2, VanillaModel = "MeadTasty", VanillaBaseModel = "MeadBaseTasty", Recipe = new[] { R("Resin", 5), R("Silver", 1), R("Thistle", 2) } }
    };

    /// <summary>
    /// Keyed by drink Id only, so Get returns null for base brews and for every other item, and the
    /// use patch then passes them on.
    /// </summary>
    private static readonly Dictionary<string, PotionDef> PotionLookup = new(System.StringComparer.Ordinal);
    private static bool _registered;

    private static RequirementConfig R(string item, int amount) => new(item, amount, 0, true);
    public static PotionDef Get(string prefabId) { if (string.IsNullOrEmpty(prefabId)) return null; PotionLookup.TryGetValue(prefabId, out PotionDef def); return def; }

    public static void Register()
    {
        // A missing PrefabManager leaves the flag unset so that a later call can retry. Once the
        // flag is set, a def whose vanilla models were missing is skipped and is not visited
        // again.
        if (_registered || PrefabManager.Instance == null) return; _registered = true;
        for (int i = 0; i < All.Length; i++)
        {
            // The lookup entry is added before the model check, so Get finds a def even when its
            // items were skipped.
            PotionDef def = All[i]; PotionLookup[def.Id] = def;
            if (PrefabManager.Instance.GetPrefab(def.VanillaBaseModel) == null || PrefabManager.Instance.GetPrefab(def.VanillaModel) == null) continue;
            // The base brew is crafted at the cauldron at the def's CauldronLevel (1 unless set to
            // 2), one per craft, with the def's recipe. It stacks to 10 and is typed Material.
            ItemConfig baseConfig = new() { Name = Tr.Token("magia_potion_base_" + def.Key), Description = Tr.Token("magia_potion_base_d"), Icon = CreateIcon("base_" + def.Key), CraftingStation = CraftingStations.Cauldron, MinStationLevel = def.CauldronLevel, Requirements = def.Recipe, Amount = 1 };
            CustomItem baseItem = new(def.BaseId, def.VanillaBaseModel, baseConfig); baseItem.ItemDrop.m_itemData.m_shared.m_maxStackSize = 10; baseItem.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material; ItemManager.Instance.AddItem(baseItem);
            ItemConfig drinkConfig = new() { Name = Tr.Token("magia_potion_" + def.Key), Description = Tr.Token("magia_potion_" + def.Key + "_d"), Icon = CreateIcon("pocion_" + def.Key) };
            CustomItem drink = new(def.Id, def.VanillaModel, drinkConfig);
            var shared = drink.ItemDrop.m_itemData.m_shared;
            // Clearing m_consumeStatusEffect drops the status effect the cloned mead carried, so
            // the potion's effect comes only from Drink.
            shared.m_maxStackSize = def.Stack; shared.m_weight = 0.5f; shared.m_consumeStatusEffect = null; shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            ItemManager.Instance.AddItem(drink);
            // Fermenting one base brew gives 6 drinks, so one cauldron craft ends up as 6 potions.
            ItemManager.Instance.AddItemConversion(new CustomItemConversion(new FermenterConversionConfig { FromItem = def.BaseId, ToItem = def.Id, ProducedItems = 6 }));
        }
    }

    private static Sprite CreateIcon(string iconId)
    {
        var tex = IconService.GetIcon(iconId);
        return tex == null ? null : Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
    }

    public static bool Drink(Player player, PotionDef def)
    {
        if (player == null || player.IsDead() || def == null) return false;
        if (!MagicConsumableCooldowns.IsReady(player, def.Category)) return false;
        // SpecialType wins when it is set. For example, MT_AceiteHielo has Category utilidad, so
        // it takes the aceite_hielo branch, while MT_Antidoto has no SpecialType and falls to
        // limpieza.
        string kind = def.SpecialType ?? def.Category;
        switch (kind)
        {
            case "toki":
                IToukiResource resource = ToukiRegistry.Current;
                // The order of these checks matters. RefillCharge is only called when the resource
                // exists, is awakened and has its mantle active, and a refill of zero or less
                // counts as failure. A failure returns false before the cooldown is spent, so the
                // elixir is kept.
                if (resource == null || !resource.IsAwakened || !resource.IsMantleActive || resource.RefillCharge(def.Amount) <= 0f)
                { player.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_potion_toki_need_mantle")); return false; }
                MagicFx.Visual("vfx_Potion_stamina_medium", player.GetCenterPoint());
                break;
            case "celeridad": player.GetSEMan()?.AddStatusEffect("MT_Celeridad".GetStableHashCode(), true); MagicFx.Visual("vfx_Demister", player.GetCenterPoint()); break;
            case "aceite_fuego": case "aceite_hielo": case "aceite_veneno": case "aceite_espiritu":
                {
                    SEMan seman = player.GetSEMan();
                    // Removes all four oil effects before adding the chosen one, so at most one
                    // oil effect is present afterwards. aceite_fuego is the last fallback of both
                    // conditional chains below.
                    if (seman != null) { seman.RemoveStatusEffect("MT_AceiteFuego".GetStableHashCode(), true); seman.RemoveStatusEffect("MT_AceiteHielo".GetStableHashCode(), true); seman.RemoveStatusEffect("MT_AceiteVeneno".GetStableHashCode(), true); seman.RemoveStatusEffect("MT_AceiteEspiritu".GetStableHashCode(), true);
                        string se = kind == "aceite_hielo" ? "MT_AceiteHielo" : kind == "aceite_veneno" ? "MT_AceiteVeneno" : kind == "aceite_espiritu" ? "MT_AceiteEspiritu" : "MT_AceiteFuego";
                        seman.AddStatusEffect(se.GetStableHashCode(), true); }
                    MagicFx.Visual(kind == "aceite_fuego" ? "vfx_FireballHit" : kind == "aceite_hielo" ? "vfx_ice_hit" : kind == "aceite_veneno" ? "vfx_poison_shield" : "vfx_eikthyr_lightning", player.GetCenterPoint());
                    break;
                }
            case "vida": player.Heal(def.Amount, true); MagicFx.Visual("vfx_Potion_health_medium", player.GetCenterPoint()); break;
            case "mana": player.AddEitr(def.Amount); MagicFx.Visual("vfx_eitr", player.GetCenterPoint()); break;
            case "estamina": player.AddStamina(def.Amount); MagicFx.Visual("vfx_Potion_stamina_medium", player.GetCenterPoint()); break;
            case "limpieza": MagicCleansing.Cleanse(player, true); MagicResistanceExecutor.TryApply(player, 120f); MagicFx.Visual("vfx_poison_shield", player.GetCenterPoint()); break;
        }
        // The cooldown is spent only after the effect, so the toki failure path above leaves it
        // untouched. The key is Category and not kind, so MT_ElixirToki spends the mana cooldown.
        MagicConsumableCooldowns.Consume(def.Category);
        player.Message(MessageHud.MessageType.TopLeft, Tr.Format("magia_potion_used", Tr.Get("magia_potion_" + def.Key)));
        return true;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class MagicPotionUsePatch
{
    /// <summary>
    /// Same shape as the scroll use patch. Unknown items go on to vanilla, a potion used by a
    /// humanoid other than the local player does nothing, and one item is removed only when Drink
    /// succeeds.
    /// </summary>
    private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
    {
        MagicPotions.PotionDef def = MagicPotions.Get(__1?.m_dropPrefab?.name);
        if (def == null) return true;
        if (__instance is not Player player || player != Player.m_localPlayer) return false;
        if (MagicPotions.Drink(player, def)) (__0 ?? player.GetInventory()).RemoveOneItem(__1);
        return false;
    }
}

public sealed class SE_Celeridad : StatusEffect
{
    public const string EffectName = "MT_Celeridad";
    /// <summary>
    /// A flat 10% bonus on the speed passed in; for example, 5 becomes 5.5.
    /// </summary>
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed *= 1.10f;
}

public abstract class SE_Aceite : StatusEffect
{
    protected abstract void AddElementalDamage(ref HitData.DamageTypes damages, float extra);
    /// <summary>
    /// Skips ranged hits and the bow, crossbow, elemental and blood magic skills. It then adds 30%
    /// of the physical blunt, slash and pierce total as the subclass's element. For example, 40
    /// slash plus 10 pierce makes 50, so the fire oil adds 15 fire. A hit with no physical damage
    /// gets nothing.
    /// </summary>
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (hitData == null || hitData.m_ranged || skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows or Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic) return;
        float baseDamage = hitData.m_damage.m_blunt + hitData.m_damage.m_slash + hitData.m_damage.m_pierce;
        if (baseDamage > 0f) AddElementalDamage(ref hitData.m_damage, baseDamage * 0.30f);
    }
}
/// <summary>
/// Each EffectName matches the string Drink hashes, and each subclass adds the extra damage to a
/// single damage type.
/// </summary>
public sealed class SE_AceiteFuego : SE_Aceite { public const string EffectName = "MT_AceiteFuego"; protected override void AddElementalDamage(ref HitData.DamageTypes damages, float extra) => damages.m_fire += extra; }
public sealed class SE_AceiteHielo : SE_Aceite { public const string EffectName = "MT_AceiteHielo"; protected override void AddElementalDamage(ref HitData.DamageTypes damages, float extra) => damages.m_frost += extra; }
public sealed class SE_AceiteVeneno : SE_Aceite { public const string EffectName = "MT_AceiteVeneno"; protected override void AddElementalDamage(ref HitData.DamageTypes damages, float extra) => damages.m_poison += extra; }
public sealed class SE_AceiteEspiritu : SE_Aceite { public const string EffectName = "MT_AceiteEspiritu"; protected override void AddElementalDamage(ref HitData.DamageTypes damages, float extra) => damages.m_spirit += extra; }
