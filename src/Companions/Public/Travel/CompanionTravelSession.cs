/*
 * Lets outside code find up to MaximumGuides living companions that the local instance owns and
 * that carry a given guide contract. Callers can assign or order them, list their ZDO ids, or be
 * told of travel facts. Every public call rebuilds the shared Found buffer through Collect from
 * the party roster. Assign can also spawn guides when none are found and creation is allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Companions.Travel;
using PRIRONOR.Companions.World;

namespace PRIRONOR.Companions.Public.Travel
{
    public static class CompanionTravelSession
    {
        public const int MaximumGuides = 4;
        public static string PrefabName { get { return "MT_Aventurero"; } }
        /// <summary>
        /// Gives an empty string for a null ZDO or a ZDO with no contract.
        /// </summary>
        public static string ContractOf(ZDO zdo) { return zdo == null ? string.Empty : zdo.GetString(CompanionKeys.GuideContract, string.Empty); }
        public static event Action<string,int,CompanionTravelFact,ZDOID> Fact;
        /// <summary>
        /// Facts without a contract, or from an NPC with no ZDO, are dropped before subscribers see
        /// them.
        /// </summary>
        internal static void Raise(string contract,int generation,CompanionTravelFact fact,CompanionNpc npc) { if (string.IsNullOrEmpty(contract) || npc==null || npc.Zdo==null) return; var s=Fact; if (s!=null) s(contract,generation,fact,npc.Zdo.m_uid); }
        /// <summary>
        /// Shared scratch list, overwritten by each call.
        /// </summary>
        private static readonly List<CompanionNpc> Found=new List<CompanionNpc>(MaximumGuides);
        public static int Loaded(string contract) { Collect(contract); return Found.Count; }
        public static int Assign(string contract,int generation,Vector3 gathering,Vector3 target,bool exact,long[] participants,int count,int rank,bool mayCreate)
        {
            if (string.IsNullOrEmpty(contract) || participants==null || ZNetScene.instance==null) return 0;
            string ids=Join(participants);
            Collect(contract);
            // Spawns only when no guide is loaded. The count is clamped to 1..4, so 0 gives 1 and
            // 9 gives 4.
            if (Found.Count==0 && mayCreate) Create(gathering,Mathf.Clamp(count,1,MaximumGuides),rank);
            int assigned=0;
            // Counts only the guides whose AssignGuide accepted the assignment.
            for (int i=0;i<Found.Count;i++) if (Found[i].AssignGuide(contract,generation,gathering,target,exact,ids)) assigned++;
            return assigned;
        }
        public static void ReportRoster(string contract,Action<ZDOID> report)
        { if (report==null) return; Collect(contract); for(int i=0;i<Found.Count;i++) report(Found[i].Zdo.m_uid); }
        public static void Order(string contract,int generation,GuideOrder order){ Collect(contract); for(int i=0;i<Found.Count;i++) Found[i].OrderGuide(contract,generation,order); }
        private static void Create(Vector3 gathering,int count,int rank)
        {
            GameObject prefab=ZNetScene.instance.GetPrefab(PrefabName); if(prefab==null)return;
            // The start angle is random, in radians.
            float angle=UnityEngine.Random.Range(0f,6.2831855f);
            for(int i=0;i<count;i++)
            {
                // Guides stand 22 units from the gathering point, 0.35 radians apart along the
                // circle, starting at the random angle.
                float a=angle+i*0.35f; Vector3 p=gathering+new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a))*22f;
                // When ground height is known, the guide is set 0.2 units above it.
                float ground; if(ZoneSystem.instance!=null && ZoneSystem.instance.GetGroundHeight(p,out ground)) p.y=ground+.2f;
                SpawnPlacement.TryFree(ref p);
                // Each guide is turned to face the gathering point.
                GameObject instance=UnityEngine.Object.Instantiate(prefab,p,Quaternion.LookRotation(gathering-p));
                ExplorerEncounter.Assign(instance);
                // An instance without a CompanionNpc or ZDO is not added to Found.
                var npc=instance.GetComponent<CompanionNpc>(); if(npc==null||npc.Zdo==null)continue;
                CompanionIdentity.SetRank(npc.Zdo,rank); npc.ApplyIdentityName(); Found.Add(npc);
            }
        }
        private static void Collect(string contract)
        { Found.Clear(); var loaded=PartyRoster.Instance.Loaded; for(int i=0;i<loaded.Count && Found.Count<MaximumGuides;i++){ var npc=loaded[i]; if(npc!=null && npc.IsOwner && npc.Body!=null && !npc.Body.IsDead() && npc.GuideContract==contract)Found.Add(npc);} }
        /// <summary>
        /// Only the first six participant ids are joined, with commas and invariant digits, so {12,
        /// 34} gives "12,34".
        /// </summary>
        private static string Join(long[] ids){ string[] text=new string[Math.Min(ids.Length,6)]; for(int i=0;i<text.Length;i++)text[i]=ids[i].ToString(CultureInfo.InvariantCulture); return string.Join(",",text); }
    }
}
