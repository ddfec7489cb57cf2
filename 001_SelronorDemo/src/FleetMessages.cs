/*
 * Serializable wire types for fleet sharing: a vessel state, an envelope pairing a base64 payload
 * with its MAC, and a list of envelopes.
 */
using System;

namespace Selronor.Demo {
    [Serializable] public sealed class SharedFleetState {
        public string id, session, name, source; public long sequence, utc;
        public double latitude, longitude, heading, speedKnots, length, beam, draft;
    }
    [Serializable] public sealed class FleetEnvelope { public string payload, mac; }
    [Serializable] public sealed class FleetMessages { public FleetEnvelope[] messages; }
}
