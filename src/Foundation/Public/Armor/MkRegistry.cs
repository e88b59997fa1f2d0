namespace PRIRONOR.Foundation.Public.Armor
{
    /// <summary>
    /// Static registry for the armor mk resource.
    /// </summary>
    public static class MkRegistry
    {
        /// <summary>
        /// Holds a single current instance; setting it again replaces the previous one.
        /// </summary>
        public static IMkResource Current { get; set; }
    }
}
