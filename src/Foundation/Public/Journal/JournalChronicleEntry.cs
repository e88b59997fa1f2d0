/*
 * An immutable record of a chronicled event: the world day, the event, biome and text key, and the
 * arguments for that text.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Journal
{
    public sealed class JournalChronicleEntry
    {
        private readonly ReadOnlyCollection<string> _arguments;
        public long WorldDay { get; }
        public string EventId { get; }
        public string BiomeId { get; }
        public string TextKey { get; }
        public IReadOnlyList<string> Arguments { get { return _arguments; } }

        public JournalChronicleEntry(long worldDay, string eventId, string biomeId,
            string textKey, string[] arguments)
        {
            WorldDay = worldDay;
            EventId = eventId ?? string.Empty;
            BiomeId = biomeId ?? string.Empty;
            TextKey = textKey ?? string.Empty;
            // The argument array is cloned before it is wrapped read-only, so later changes to the
            // caller's array do not reach the entry. A null array becomes an empty list.
            _arguments = Array.AsReadOnly(arguments == null ? new string[0] : (string[])arguments.Clone());
        }
    }
}
