/*
 * Describes a motor that is moved to a position, exposes its full-rotation value, enabled state
 * and inversion setting, and raises UpdateMotor events.
 */
using SoldeNia.Core.Desktop.Devices.Models;

using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using System;

namespace SoldeNia.Core.Desktop.Interfaces
{
    public interface IMotor
    {
        int FullRotation { get; }

        void SetPosition(int position);

        bool IsEnabled { get; }
        bool Inverted { get; set; }

        event EventHandler<MotorEventArgs> UpdateMotor;
    }
}
