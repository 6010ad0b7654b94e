/*
 * Defines the fixed layout of one simulator telemetry sample and keeps the most recent one.
 * FlightData's fields and its Definition table line up one to one. FlightModel stores each sample
 * passed to Accept until Reset clears it.
 */
using System.Runtime.InteropServices;
namespace BelneRio;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FlightData
{
    /// <summary>
    /// 25 doubles back to back with no padding (200 bytes). Flag-like values such as OnGround and
    /// Gear are doubles too.
    /// </summary>
    public double Altitude, IndicatedAltitude, Heading, GroundSpeed, VerticalSpeed, Agl, Tas, Ias, WindX, WindY, WindZ, Weight, FlapIndex, FlapCount, GroundAltitude, Temperature, Pressure, Track, Wingspan, OnGround, Gear, Slew, SimTime, SimRate, CameraState;
    /// <summary>
    /// Entries follow the field order exactly. With sequential layout, a block filled in this order
    /// maps onto the fields, so any field added or reordered must change in both places together.
    /// </summary>
    public static readonly (string Name, string Variable, string Unit)[] Definition = new[] {("Altitude", "PLANE ALTITUDE", "meters"), ("IndicatedAltitude", "INDICATED ALTITUDE", "meters"), ("Heading", "PLANE HEADING DEGREES TRUE", "degrees"), ("GroundSpeed", "GROUND VELOCITY", "meters per second"), ("VerticalSpeed", "VERTICAL SPEED", "meters per second"), ("Agl", "PLANE ALT ABOVE GROUND", "meters"), ("Tas", "AIRSPEED TRUE", "meters per second"), ("Ias", "AIRSPEED INDICATED", "meters per second"), ("WindX", "AMBIENT WIND X", "meters per second"), ("WindY", "AMBIENT WIND Y", "meters per second"), ("WindZ", "AMBIENT WIND Z", "meters per second"), ("Weight", "TOTAL WEIGHT", "kilograms"), ("FlapIndex", "FLAPS HANDLE INDEX", "number"), ("FlapCount", "FLAPS NUM HANDLE POSITIONS", "number"), ("GroundAltitude", "GROUND ALTITUDE", "meters"), ("Temperature", "AMBIENT TEMPERATURE", "celsius"), ("Pressure", "AMBIENT PRESSURE", "millibars"), ("Track", "GPS GROUND TRUE TRACK", "degrees"), ("Wingspan", "WING SPAN", "meters"), ("OnGround", "SIM ON GROUND", "bool"), ("Gear", "GEAR HANDLE POSITION", "bool"), ("Slew", "IS SLEW ACTIVE", "bool"), ("SimTime", "SIMULATION TIME", "seconds"), ("SimRate", "SIMULATION RATE", "number"), ("CameraState", "CAMERA STATE", "number")};
}

public sealed class FlightModel
{
    /// <summary>
    /// Null before the first Accept and after Reset.
    /// </summary>
    public FlightData? Latest { get; private set; }
    public void Reset() => Latest = null;
    public void Accept(FlightData data) => Latest = data;
}
