/*
 * Disposable registration handle exposing its provider id and an active flag.
 */
using System;

namespace PRIRONOR.Foundation.Public.Actions
{
    public interface IActionRegistration : IDisposable
    {
        string ProviderId { get; }
        bool IsActive { get; }
    }
}
