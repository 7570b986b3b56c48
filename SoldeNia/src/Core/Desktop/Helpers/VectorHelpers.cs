/*
 * Clamps a WPF vector so both of its coordinates lie within a rectangle's bounds.
 */
using System;
using System.Windows;

namespace SoldeNia.Core.Desktop.Helpers;

public static class VectorHelpers
{
    /// <summary>
    /// Clamps each axis separately: with rect (0,0,10,10), the vector (15,-3) becomes (10,0).
    /// </summary>
    public static Vector Constrain(this Vector v, Rect rect)
    {
        double newX = Math.Max(rect.Left, Math.Min(v.X, rect.Right));
        double newY = Math.Max(rect.Top, Math.Min(v.Y, rect.Bottom));
        return new(newX, newY);
    }
}
