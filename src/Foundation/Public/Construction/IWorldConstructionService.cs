/*
 * Construction service contract that is itself a provider: it reports availability with a change
 * event, returns disposables for provider and catalog registrations, lists a catalog's blueprints
 * and loads one blueprint with an out reason.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Construction
{
    public interface IWorldConstructionService : IWorldConstructionProvider
    {
        bool IsAvailable { get; }
        event Action AvailabilityChanged;
        IDisposable RegisterProvider(IWorldConstructionProvider provider);
        IDisposable RegisterCatalog(ConstructionCatalog catalog);
        IReadOnlyList<BlueprintDescriptor> GetBlueprints(string catalogId);

        bool TryLoadBlueprint(string catalogId, string blueprintId,
            out BlueprintDefinition blueprint, out string reason);
    }
}
