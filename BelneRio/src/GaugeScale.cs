/*
 * Immutable gauge reading: a position plus warning and overflow flags, each false unless set.
 */
namespace BelneRio;

public sealed record GaugeScale(double Position, bool Warning = false, bool LowOverflow = false, bool HighOverflow = false);
