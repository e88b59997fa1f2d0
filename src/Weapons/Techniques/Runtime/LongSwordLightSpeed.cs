/*
 * Scales the local player's sword attack animation speed by Factor while the "long_sword_light"
 * technique is prepared in the current session. Applies holds every gate and returns the animator
 * read through a private-field accessor. The Speed prefix multiplies each requested speed change.
 * The FixedUpdate postfix resets an animator sitting at normal speed back to Factor.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime;
internal static class LongSwordLightSpeed {
    internal const float Factor = 1.4f;
    /// <summary>
    /// These read the private m_character and m_animator fields of CharacterAnimEvent.
    /// </summary>
    static readonly AccessTools.FieldRef<CharacterAnimEvent,Character> Owner=AccessTools.FieldRefAccess<CharacterAnimEvent,Character>("m_character");
    static readonly AccessTools.FieldRef<CharacterAnimEvent,Animator> Anim=AccessTools.FieldRefAccess<CharacterAnimEvent,Animator>("m_animator");
    /// <summary>
    /// On any failed check the method returns false and animator stays null.
    /// </summary>
    internal static bool Applies(CharacterAnimEvent anim,out Animator animator) {
        animator=null;
        Player player=Player.m_localPlayer;
        if(player==null||Owner(anim)!=player||!player.InAttack())return false;
        SwordPlayerSession session=MTSwordPlugin.Current?.Session;
        if(session==null||session.Player!=player||session.Techniques==null||!session.Techniques.IsPrepared("long_sword_light"))return false;
        ItemDrop.ItemData weapon=player.GetCurrentWeapon();
        if(weapon==null||weapon.m_shared?.m_skillType!=Skills.SkillType.Swords)return false;
        animator=Anim(anim);
        return true;
    }
    [HarmonyPatch(typeof(CharacterAnimEvent),"Speed")] static class EventPatch {
        /// <summary>
        /// Scales below 0.01 are passed through unchanged, so near-stop requests are not sped up; a
        /// request of 1 becomes 1.4.
        /// </summary>
        static void Prefix(CharacterAnimEvent __instance,ref float speedScale){if(speedScale>=.01f&&LongSwordLightSpeed.Applies(__instance,out _))speedScale*=Factor;}
    }
    [HarmonyPatch(typeof(CharacterAnimEvent),"CustomFixedUpdate")] static class FixedUpdatePatch {
        static void Postfix(CharacterAnimEvent __instance){
            // This only acts when the speed is within 0.001 of 1, so any other speed, including
            // one already at 1.4, is left alone rather than multiplied again.
            if(LongSwordLightSpeed.Applies(__instance,out Animator animator)&&animator!=null&&Mathf.Abs(animator.speed-1f)<=.001f)animator.speed=LongSwordLightSpeed.Factor;
        }
    }
}
