/*
 * Event data carrying a motor's position, velocity and unsigned acceleration; all three default to
 * zero and can still be set after construction.
 */
using System;

namespace SoldeNia.Core.Desktop.Devices.Models;

public class MotorEventArgs : EventArgs
{
    public MotorEventArgs(int position = 0, int velocity = 0, uint acceleration = 0)
    {
        Position = position;
        Velocity = velocity;
        Acceleration = acceleration;
    }

    public int Position { get; set; }

    public int Velocity { get; set; }

    public uint Acceleration { get; set; }
}
