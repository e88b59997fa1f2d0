using System;

namespace PRIRONOR.ArmorMk.Public
{
    /// <summary>
    /// Holds the one body support that the armor reads; a later registration replaces the earlier
    /// one, and disposing clears it only while it is still the current one.
    /// </summary>
    public static class MkBodySupport
    {
        public static IMkBodySupport Current { get; private set; }

        public static IDisposable Register(IMkBodySupport support)
        {
            if (support == null) throw new ArgumentNullException(nameof(support));
            Current = support;
            return new Registration(support);
        }

        private sealed class Registration : IDisposable
        {
            private IMkBodySupport _support;
            internal Registration(IMkBodySupport support) { _support = support; }
            public void Dispose()
            {
                if (_support != null && ReferenceEquals(Current, _support)) Current = null;
                _support = null;
            }
        }
    }
}
