/*
 * Immutable value-equal record bundling aircraft metadata, a status string and a Ttl duration.
 */
namespace BelneRio;

public sealed record ReferenceResult(AircraftMetadata Metadata, string Status, TimeSpan Ttl);
