/*
 * Three blueprint target kinds, numbered 0 to 2 in declaration order.
 */
namespace PRIRONOR.Blueprints.Storage
{
    internal enum BlueprintTargetKind
    {
        General,
        GuildOutpost,
        Village
    }
}
