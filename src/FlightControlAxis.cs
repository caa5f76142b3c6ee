using System;
using System.Windows.Interop;

/// <summary>
/// Joystick axis with its device GUID and inversion flag.
/// </summary>
struct FlightControlAxis
{
    public Guid jg;  // joystick GUID
    public string axname; // name of the axis
    public bool axinv; // is axis invertet or not
}
