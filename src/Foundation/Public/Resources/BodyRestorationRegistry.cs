/*
 * Holds one publicly settable IBodyRestoration instance, which is null until something assigns it.
 */
namespace PRIRONOR.Foundation.Public.Resources
{
    public static class BodyRestorationRegistry
    {
        public static IBodyRestoration Current { get; set; }
    }
}
