using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Focus;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionPackCoordinator
    {
        /// <summary>전체 동시 출격 슬롯에서 공유하는 0-based 장비 팩 인덱스.</summary>
        int ActivePackIndex { get; set; }

        /// <summary>획득 순서의 첫 informational loadout id. 특정 슬롯의 실제 팩은 GetActivePackIndex(loadoutId)로 얻는다.</summary>
        string ActiveLoadoutId { get; }

        /// <summary>
        /// Gives the pack index active for one loadout; ActivePackIndex is the shared index.
        /// </summary>
        int GetActivePackIndex(string loadoutId);

        void SetActivePackIndex(string loadoutId, int packIndex);

        /// <summary>지정된 loadout의 저장 팩 수 (항상 1 이상).</summary>
        int GetPackCount(string loadoutId);

        /// <summary>공유 활성 팩을 이동하지 않고 새 빈 팩을 추가. 모든 loadout에 파급된다.</summary>
        bool AddPack(string loadoutId);

        /// <summary>모든 loadout의 해당 팩을 제거. 마지막 남은 팩에는 작동하지 않는다.</summary>
        bool RemovePack(string loadoutId, int packIndex);

        IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts();

        /// <summary>등록순으로 모든 live descriptor (중복 id는 등록순으로 하나만).</summary>
        IReadOnlyList<ActionDescriptor> GetAllDescriptors(string loadoutId);

        /// <summary>
        /// Slot lookup for a named loadout. The overloads without a loadout id act on the active
        /// loadout.
        /// </summary>
        string GetSlotAssignment(string loadoutId, int packIndex, int slotIndex);

        void SetSlotAssignment(string loadoutId, int packIndex, int slotIndex, string actionId);

        void ClearSlot(string loadoutId, int packIndex, int slotIndex);

        /// <summary>지정 loadout의 슬롯이 구 fallback에 묻힌 경우 null(정책 기본값)과 구분하기 위한 상태 조회.</summary>
        bool TryGetSlotState(string loadoutId, int packIndex, int slotIndex, out ActionSlotState state);

        /// <summary>현재 활성 loadout의 슬롯 배정. 없거나 무효하면 빈 문자열.</summary>
        string GetSlotAssignment(int packIndex, int slotIndex);

        void SetSlotAssignment(int packIndex, int slotIndex, string actionId);

        void ClearSlot(int packIndex, int slotIndex);

        IReadOnlyList<ActionDescriptor> GetAllDescriptors();
        bool TryGetDescriptor(string actionId, out ActionDescriptor descriptor);
        bool IsActionKnown(string actionId);
        string GetActionRequirement(string actionId);
        bool TryGetCastMode(string actionId, out string label, out string description);
        bool CycleCastMode(string actionId);

        int GetCastModeCount(string actionId);

        bool TryGetCastModeOption(string actionId, int index,
            out string label, out string iconId, out bool active);

        bool SetCastMode(string actionId, int index);
        string GetSelectedActionId();
        bool TryGetSlotState(int packIndex, int slotIndex, out ActionSlotState state);
    }
}
