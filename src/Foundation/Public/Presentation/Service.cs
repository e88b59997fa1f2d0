/*
 * Presentation contracts: an owner acquires a lease on a capability at a priority, and the
 * disposable lease reports its owner, capability and whether it is active; other interfaces
 * present humanoid combat actions, report reticle bar progress with a colour, and create sphere
 * visuals moved by SetFrame.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Presentation
{
    public enum PresentationCapability
    {
        ActionBar = 1 << 0,
        PreparedActions = 1 << 1,
        /// <summary>
        /// ResourceBars is 3, the same bits as ActionBar | PreparedActions (1 | 2), so a bitwise
        /// test for either of those bits also matches it.
        /// </summary>
        ResourceBars = 3
    }

    public interface IPresentationLease : IDisposable
    {
        string OwnerId { get; }
        PresentationCapability Capability { get; }
        bool IsActive { get; }
    }

    public interface IPresentationLeaseService
    {
        IPresentationLease Acquire(string ownerId, PresentationCapability capability, int priority);
        bool HasActivePresenter(PresentationCapability capability);
    }

    public interface IHumanoidCombatPresentation
    {
        bool TryPresent(
            Humanoid actor,
            string actionId,
            Vector3 direction);
    }

    public interface IReticleBarService
    {
        void Report(int priority, float progress, Color color);
    }

    public interface ISphereVisual : IDisposable
    {
        void SetFrame(Vector3 center, float radius);
    }

    public interface ISphereVisualProvider
    {
        ISphereVisual Create(Vector3 center, float radius, Color tint);
    }
}
