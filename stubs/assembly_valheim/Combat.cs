// Stand-in for the game's hit description (HitData with its DamageTypes and modifiers), carried through the damage RPC.
using System;
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() => this;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public float m_skillLevel;
    public short m_itemLevel;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();

    /// <summary>Scales each damage type by the target's modifier for it (immune or ignored: none, very resistant: a quarter,
    /// resistant: half, slightly resistant: three quarters, slightly weak: 1.25, weak: 1.5, very weak: double); the hit's
    /// modifier is that of its largest damage type.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        DamageModifier significant = DamageModifier.Normal;
        float most = 0f;
        float Resist(float damage, DamageModifier modifier)
        {
            if (damage > most) { most = damage; significant = modifier; }
            switch (modifier)
            {
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                case DamageModifier.VeryResistant: return damage * 0.25f;
                case DamageModifier.Resistant: return damage * 0.5f;
                case DamageModifier.SlightlyResistant: return damage * 0.75f;
                case DamageModifier.SlightlyWeak: return damage * 1.25f;
                case DamageModifier.Weak: return damage * 1.5f;
                case DamageModifier.VeryWeak: return damage * 2f;
                default: return damage;
            }
        }
        m_damage.m_blunt = Resist(m_damage.m_blunt, modifiers.m_blunt);
        m_damage.m_slash = Resist(m_damage.m_slash, modifiers.m_slash);
        m_damage.m_pierce = Resist(m_damage.m_pierce, modifiers.m_pierce);
        m_damage.m_chop = Resist(m_damage.m_chop, modifiers.m_chop);
        m_damage.m_pickaxe = Resist(m_damage.m_pickaxe, modifiers.m_pickaxe);
        m_damage.m_fire = Resist(m_damage.m_fire, modifiers.m_fire);
        m_damage.m_frost = Resist(m_damage.m_frost, modifiers.m_frost);
        m_damage.m_lightning = Resist(m_damage.m_lightning, modifiers.m_lightning);
        m_damage.m_poison = Resist(m_damage.m_poison, modifiers.m_poison);
        m_damage.m_spirit = Resist(m_damage.m_spirit, modifiers.m_spirit);
        significantModifier = significant;
    }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public void Serialize(ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(v);
        pkg.Write(m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write(m_skillLevel); pkg.Write(m_itemLevel);
        pkg.Write((int)m_skill); pkg.Write(m_skillRaiseAmount); pkg.Write(m_attacker); pkg.Write((int)m_hitType);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle(); m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle(); m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle(); m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_toolTier = pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_skillLevel = pkg.ReadSingle(); m_itemLevel = pkg.ReadShort();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillRaiseAmount = pkg.ReadSingle(); m_attacker = pkg.ReadZDOID(); m_hitType = (HitType)pkg.ReadInt();
    }
}
