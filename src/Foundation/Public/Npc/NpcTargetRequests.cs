/*
 * Routes target changes for a Valheim MonsterAI through its arbitrator when one is registered, and
 * otherwise writes the game's fields directly. Set, Clear and ClearIf reject missing input, pack
 * the change into an NpcTargetRequest and hand it to Submit. Submit offers the request to the
 * arbitrator's queue and falls back to Apply. Apply changes the target first, then applies the
 * alert change only if the target step went ahead.
 */
using HarmonyLib;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Requests Valheim's target mutations without handing feature code the BaseAI/MonsterAI field
    /// references. They are deliberately not permission decisions; the arbitrator owns them.
    /// </summary>
    public static class NpcTargetRequests
    {
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = ValheimAi.TargetCreature;
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic = ValheimAi.TargetStatic;
        private static readonly AccessTools.FieldRef<BaseAI, bool> Alerted = ValheimAi.Alerted;
        private static readonly System.Action<BaseAI, bool> SetAlerted = ValheimAi.SetAlerted;

        public static void Set(MonsterAI ai, Character target, NpcAlertChange alert)
        {
            if (ai == null || target == null) return;
            Submit(ai, new NpcTargetRequest(NpcTargetRequestKind.Set, target, null, alert, false));
        }

        public static void Clear(MonsterAI ai, NpcAlertChange alert, bool clearStatic = false)
        {
            if (ai == null) return;
            Submit(ai, new NpcTargetRequest(NpcTargetRequestKind.Clear, null, null, alert, clearStatic));
        }

        public static void ClearIf(MonsterAI ai, Character expected, NpcAlertChange alert = NpcAlertChange.Keep)
        {
            if (ai == null || expected == null) return;
            Submit(ai, new NpcTargetRequest(NpcTargetRequestKind.ClearIf, null, expected, alert, false));
        }

        private static void Submit(MonsterAI ai, NpcTargetRequest request)
        {
            // The arbitrator is looked up by the AI's Unity instance id. If none exists, or
            // QueueTargetRequest returns false, the request is applied at once instead of being
            // dropped.
            if (PRIRONOR.Foundation.Npc.NpcArbitratorRegistry.TryGet(ai.GetInstanceID(), out var arbitrator)
                && arbitrator != null && arbitrator.QueueTargetRequest(ai, request)) return;
            Apply(ai, request);
        }

        internal static void Apply(MonsterAI ai, NpcTargetRequest request)
        {
            if (ai == null) return;
            switch (request.Kind)
            {
                case NpcTargetRequestKind.Set:
                    // Apply is internal and can be reached without Set's null check, so the target
                    // is checked again here. A dead target makes the whole request, including its
                    // alert change, do nothing.
                    if (request.Target == null || request.Target.IsDead()) return;
                    TargetCreature(ai) = request.Target;
                    break;
                case NpcTargetRequestKind.Clear:
                    TargetCreature(ai) = null;
                    if (request.ClearStatic) TargetStatic(ai) = null;
                    break;
                case NpcTargetRequestKind.ClearIf:
                    // The target is cleared only while it is still the expected one. If the AI
                    // moved from A to B first, ClearIf(A) leaves B and skips the alert change.
                    if (TargetCreature(ai) != request.Expected) return;
                    TargetCreature(ai) = null;
                    break;
                default:
                    return;
            }

            // RaiseFlag and LowerFlag write the alerted field alone, while Alert and Calm go
            // through the game's own methods. Keep matches no case and changes nothing.
            switch (request.Alert)
            {
                case NpcAlertChange.Alert:
                    ai.Alert();
                    break;
                case NpcAlertChange.RaiseFlag:
                    Alerted(ai) = true;
                    break;
                case NpcAlertChange.LowerFlag:
                    Alerted(ai) = false;
                    break;
                case NpcAlertChange.Calm:
                    SetAlerted(ai, false);
                    break;
            }
        }
    }

    /// <summary>
    /// Set reads only Target, ClearIf reads only Expected, and Clear reads only ClearStatic.
    /// </summary>
    internal readonly struct NpcTargetRequest
    {
        internal readonly NpcTargetRequestKind Kind;
        internal readonly Character Target;
        internal readonly Character Expected;
        internal readonly NpcAlertChange Alert;
        internal readonly bool ClearStatic;

        internal NpcTargetRequest(NpcTargetRequestKind kind, Character target, Character expected,
            NpcAlertChange alert, bool clearStatic)
        {
            Kind = kind;
            Target = target;
            Expected = expected;
            Alert = alert;
            ClearStatic = clearStatic;
        }
    }
}
