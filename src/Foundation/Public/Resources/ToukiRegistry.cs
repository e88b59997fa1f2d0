/*
 * Holds one publicly settable IToukiResource instance, which is null until something assigns it.
 */
namespace PRIRONOR.Foundation.Public.Resources
{
    public static class ToukiRegistry
    {
        public static IToukiResource Current { get; set; }
    }
}
