using System.Collections.Generic;

namespace Selronor.Core
{
 public readonly struct VesselTelemetry
 {
  public readonly string Id;
  public readonly long Sequence;
  public readonly Point Position;
  public readonly double HeadingDegrees, SpeedMetresPerSecond;
  public VesselTelemetry(string id, long sequence, Point position, double headingDegrees, double speedMetresPerSecond) { Id = id; Sequence = sequence; Position = position; HeadingDegrees = headingDegrees; SpeedMetresPerSecond = speedMetresPerSecond; }
 }
 /// <summary>Newest telemetry of each vessel, with the time it was received.</summary>
 public sealed class FleetRegistry
 {
  readonly Dictionary<string, (VesselTelemetry Message, double Received)> latest = new Dictionary<string, (VesselTelemetry, double)>();
  /// <summary>A message whose sequence does not increase on the held one is ignored.</summary>
  public bool Apply(VesselTelemetry message, double nowSeconds)
  {
   if (message.Id == null || latest.TryGetValue(message.Id, out var held) && message.Sequence <= held.Message.Sequence) return false;
   latest[message.Id] = (message, nowSeconds); return true;
  }
  /// <summary>Fresh means received no more than maxAgeSeconds before now, and not after it.</summary>
  public bool TryFresh(string id, double now, double maxAgeSeconds, out VesselTelemetry message)
  {
   message = default;
   if (id == null || !latest.TryGetValue(id, out var held) || now - held.Received > maxAgeSeconds || now < held.Received) return false;
   message = held.Message; return true;
  }
 }
}
