/*
 * Three armor weight values, numbered 0 to 2 in declaration order.
 */
namespace PRIRONOR.Companions.Backpack
{
    internal enum ArmorWeight
    {
        Heavy,
        Medium,
        Mage
    }
}
