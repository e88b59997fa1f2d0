/*
 * Registers the built-in status effects with the actor-effect registry and, unless the game runs
 * headless, hooks ActorEffectBadgeView.Bind into nameplate creation. Both registrations are kept
 * as IDisposable handles so Disable can undo them.
 */
using System;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Foundation.Presentation
{
    internal static class NativeActorEffectPresentation
    {
        private static IDisposable _effects;
        private static IDisposable _names;

        internal static void Enable()
        {
            // Disposes any earlier registrations first, so calling Enable twice does not register
            // anything twice.
            Disable();
            _effects = ActorEffectRegistry.Register("vanilla", new[]
            {
                new ActorEffectDefinition("stagger", "effect_stagger",
                    100, null, null, true),
                new ActorEffectDefinition("burning", "effect_burning", 70, new[] { "Burning" }, null, false),
                new ActorEffectDefinition("spirit", "effect_spirit", 70, new[] { "Spirit" }, null, false),
                new ActorEffectDefinition("poison", "effect_poison", 70, new[] { "Poison" }, null, false),
                new ActorEffectDefinition("frost", "effect_frost", 65, new[]
                {
                    "Frost", "Cold", "Freezing"
                }, null, false),
                new ActorEffectDefinition("tar", "effect_tar", 65, new[] { "Tared" }, null, false),
                new ActorEffectDefinition("wet", "effect_wet", 40, new[] { "Wet" }, null, false),
            });
            // A headless instance has no UI, so no badge views are bound.
            if (!Jotunn.Managers.GUIManager.IsHeadless())
                _names = NameplateRegistry.Register(
                    null,
                    ActorEffectBadgeView.Bind,
                    0,
                    null);
        }

        internal static void Disable()
        {
            // Order matters: new bindings are stopped first, then existing badge views are
            // destroyed, and only then are the effect definitions removed.
            _names?.Dispose();
            _names = null;
            ActorEffectBadgeView.Clear();
            _effects?.Dispose();
            _effects = null;
        }
    }
}
