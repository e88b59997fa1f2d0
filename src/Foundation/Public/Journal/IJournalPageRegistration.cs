/*
 * Disposable page registration exposing its provider id and an active flag.
 */
using System;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Focus;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalPageRegistration : IDisposable
    {
        string ProviderId { get; }
        bool IsActive { get; }
    }
}
