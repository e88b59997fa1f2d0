/*
 * Disposable chronicle registration exposing an active flag.
 */
using System;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalChronicleRegistration : IDisposable
    {
        bool IsActive { get; }
    }
}
