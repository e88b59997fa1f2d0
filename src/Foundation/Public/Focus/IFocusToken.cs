/*
 * Disposable focus token exposing whether it is still active.
 */
using System;

namespace PRIRONOR.Foundation.Public.Focus
{
    public interface IFocusToken : IDisposable
    {
        bool IsActive { get; }
    }
}
