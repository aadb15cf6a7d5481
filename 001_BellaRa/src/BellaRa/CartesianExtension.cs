/*
 * Extension methods that treat (x, y) value tuples as 2D vectors, with conversion between
 * rectangular and polar form where angles are in radians.
 */
using System;

namespace BellaRa
{
    public static class CartesianExtension
    {
        public static (double x, double y) Add(this (double x, double y) a, (double x, double y) b)
        {
            return (a.x + b.x, a.y + b.y);
        }
        public static (double x, double y) Substract(this (double x, double y) a, (double x, double y) b)
        {
            return (a.x - b.x, a.y - b.y);
        }
        public static bool Equals(this (double x, double y) a, (double x, double y) b)
        {
            return a.x == b.x && a.y == b.y;
        }

        public static (double x, double y) PolarToRectangular(this (double r, double theta) p)
        {
            return (p.r * Math.Cos(p.theta), p.r * Math.Sin(p.theta));
        }
        public static double Angle(this (double x, double y) a)
        {
            // Atan covers only half a turn, so quadrants are shifted to give [0, 2π): (-1, -1)
            // gives π/4 + π = 5π/4. With x zero, the atan of ±infinity is returned unchanged.
            var theta = Math.Atan(a.y / a.x);
            if (a.x < 0) return theta + Math.PI;
            if (a.x > 0 && a.y < 0) return theta + 2 * Math.PI;
            return theta;

        }
        public static double Magnitude(this (double x, double y) p)
        {
            return Math.Sqrt(p.x * p.x + p.y * p.y);
        }
        public static (double r, double theta) RectangularToPolar(this (double x, double y) p)
        {
            return (p.Magnitude(), p.Angle());
        }
    }
}
