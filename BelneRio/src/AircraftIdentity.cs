using System.Runtime.InteropServices;

namespace BelneRio;

/// <summary>
/// The SimConnect data holder for the aircraft identity: its title and model strings.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct AircraftIdentity
{
    /// <summary>
    /// Sequential order and the 256-character fixed sizes must match the SimConnect data
    /// definition.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Model;
}
