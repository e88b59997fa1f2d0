/*
 * Attaches an outpost controller to a networked world circle and holds a single static rent sink.
 * Attach reuses an existing controller component before adding one, then binds the adapter to it.
 * Registering a sink replaces the previous one, and the returned handle clears it only while that
 * handle is still the latest registration.
 */
using PRIRONOR.Guild.Outposts;
using UnityEngine;
namespace PRIRONOR.Guild.Outposts {
    public static class GuildOutpostAttachment {
        private static IGuildOutpostRentSink _rentSink; private static RentRegistration _rentRegistration;
        internal static IGuildOutpostRentSink RentSink { get { return _rentSink; } }
        public static GuildOutpostController Attach(GameObject circle, IGuildOutpostCircle adapter) {
            // Rejected circles yield null, not an exception: a missing ZNetView, a circle that is
            // not a world circle, or an id that is blank or longer than 80 characters.
            if (circle == null || adapter == null || !adapter.IsWorldCircle || string.IsNullOrWhiteSpace(adapter.CircleId) || adapter.CircleId.Length > 80 || circle.GetComponent<ZNetView>() == null) { return null; }
            GuildOutpostController controller = circle.GetComponent<GuildOutpostController>(); if (controller == null) { controller = circle.AddComponent<GuildOutpostController>(); }
            controller.Bind(adapter); return controller;
        }
        public static System.IDisposable RegisterRentSink(IGuildOutpostRentSink sink) {
            if (sink == null) { throw new System.ArgumentNullException("sink"); }
            _rentSink = sink; _rentRegistration = new RentRegistration(sink); return _rentRegistration;
        }
        private sealed class RentRegistration : System.IDisposable {
            private IGuildOutpostRentSink _sink;
            internal RentRegistration(IGuildOutpostRentSink sink) { _sink = sink; }
            public void Dispose() { if (_sink != null && ReferenceEquals(_rentRegistration,this)) { _rentSink=null; _rentRegistration=null; } _sink=null; }
        }
    }
}
