/*
 * Planar line geometry on (x, y) tuples: distances, turning angles and intersections. The
 * intersection code writes lines as p1 + t(p2 − p1) and q1 + u(q2 − q1) and solves t and u from
 * one shared determinant. The crossing and intersection tests differ only in which ranges of t and
 * u they accept. Parallel tests round to 10 decimals and crossing tests to 5, so results near zero
 * depend on the coordinate scale.
 */
using System;

namespace BellaRa
{
    public class LineUtils
    {

        public static double GetDistance(
              (double x, double y) v, (double x, double y) w)
        {
            return Math.Sqrt((v.x - w.x) * (v.x - w.x) + (v.y - w.y) * (v.y - w.y));
        }
        public static double GetDistanceToSegment(
          (double x, double y) point,
          (double x, double y) v, (double x, double y) w)
        {
            // Uses the squared length to project point onto the line through v and w; a
            // zero-length segment falls back to the distance from v.
            var l2 = GetDistance(v, w); l2 *= l2;
            if (l2 == 0) return GetDistance(point, v);
            var t = ((point.x - v.x) * (w.x - v.x) + (point.y - v.y) * (w.y - v.y)) / l2;
            // Clamping t to [0, 1] keeps the foot on the segment: v (0,0), w (2,0), point (3,1)
            // gives t 1.5, clamped to 1, so the distance is √2 to (2,0).
            t = Math.Max(0, Math.Min(1, t));
            return GetDistance(point,
              (v.x + t * (w.x - v.x),
               v.y + t * (w.y - v.y)));
        }

        public static double GetAngle((double x, double y) a)
        {
            var theta = Math.Atan(a.y / a.x);
            if (a.x < 0) return theta + Math.PI;
            if (a.x > 0 && a.y < 0) return theta + 2 * Math.PI;
            return theta;
        }

        public static double GetAngle((double x, double y) a, (double x, double y) b,
            (double x, double y) c)
        {

            (double x, double y) vec1 = (b.x - a.x, b.y - a.y);
            (double x, double y) vec2 = (c.x - b.x, c.y - b.y);
            var theta1 = GetAngle(vec1);
            var theta2 = GetAngle(vec2) - theta1;
            // The direction difference is wrapped into [-π, π] and negated, so in y-up axes a
            // right turn is positive: a (0,0), b (1,0), c (1,1) gives π/2, returned as -π/2.
            theta2 = theta2 > Math.PI ? theta2 - 2 * Math.PI : theta2;
            theta2 = theta2 < -Math.PI ? theta2 + 2 * Math.PI : theta2;
            return -theta2;
        }


        public static double GetAngle((double x, double y) a, (double x, double y) b,
            (double x, double y) c, (double x, double y) d)
        {
            (double x, double y) vec1 = (b.x - a.x, b.y - a.y);
            (double x, double y) vec2 = (d.x - c.x, d.y - c.y);
            // Same signed turn as the three-point form, measured between the directions a→b and
            // c→d of two separate lines.
            var theta1 = GetAngle(vec1);
            var theta2 = GetAngle(vec2) - theta1;
            theta2 = theta2 > Math.PI ? theta2 - 2 * Math.PI : theta2;
            theta2 = theta2 < -Math.PI ? theta2 + 2 * Math.PI : theta2;
            return -theta2;
        }
        /* HALF LINE: (p1,p2)
    * LINE: (q1,q2)
    * Lines are in the same form as Bezier curves:
    * P = P1 + t * (P2 - P1)
    * Q = Q1 + u * (Q2 - Q1)
    */
        public static double? GetBezierParamT(
            (double x, double y) p1, (double x, double y) p2,
            (double x, double y) q1, (double x, double y) q2
             )
        {
            // The determinant is exactly zero for parallel directions, including zero-length ones,
            // and it is also the denominator below. Example: p (0,0)-(2,0) and q (1,-1)-(1,1) give
            // 4 with numerator 2, so t is 0.5.
            if ((p1.x - p2.x) * (q1.y - q2.y) - (p1.y - p2.y) * (q1.x - q2.x) == 0) //parallel, must use the other

                return null;

            return ((p1.x - q1.x) * (q1.y - q2.y) - (p1.y - q1.y) * (q1.x - q2.x))
                  /
                    ((p1.x - p2.x) * (q1.y - q2.y) - (p1.y - p2.y) * (q1.x - q2.x));
        }

        public static double? GetBezierParamU(
            (double x, double y) p1, (double x, double y) p2,
            (double x, double y) q1, (double x, double y) q2
             )
        {
            if ((p1.x - p2.x) * (q1.y - q2.y) - (p1.y - p2.y) * (q1.x - q2.x) == 0) //parallel, must use the other

                return null;

            // Same denominator; for the example above the numerator is 2, so u is 0.5 and both
            // lines meet at (1,0).
            return -((p1.x - p2.x) * (p1.y - q1.y) - (p1.y - p2.y) * (p1.x - q1.x))
                    /
                     ((p1.x - p2.x) * (q1.y - q2.y) - (p1.y - p2.y) * (q1.x - q2.x));
        }

        public static bool AreLinesParallel(
            (double x, double y) p1, (double x, double y) p2,
            (double x, double y) q1, (double x, double y) q2
             )
        {
            return Math.Round((p1.x - p2.x) * (q1.y - q2.y) - (p1.y - p2.y) * (q1.x - q2.x), 10) == 0;
        }

        public static bool AreCollinear(
            (double x, double y) p1, (double x, double y) p2,
            (double x, double y) q1, (double x, double y) q2
             )
        {
            if (!AreLinesParallel(p1, p2, q1, q2)) return false;
            // Each test holds when one of p1, p2, q1 lies between the other two, with the triangle
            // inequality becoming an equality.
            if (Math.Round(GetDistance(p1, p2) - GetDistance(p1, q1) - GetDistance(p2, q1), 10) == 0)
                return true;
            if (Math.Round(GetDistance(q1, p2) - GetDistance(p1, q1) - GetDistance(p1, p2), 10) == 0)
                return true;
            if (Math.Round(GetDistance(q1, p1) - GetDistance(p2, q1) - GetDistance(p1, p2), 10) == 0)
                return true;

            return false;
        }
        public static bool AreSegmentsCrossed(
            (double x, double y) p1, (double x, double y) p2,
            (double x, double y) q1, (double x, double y) q2
             )
        {
            double? t = GetBezierParamT(p1, p2, q1, q2);
            if (t == null) return false;
            double? u = GetBezierParamU(p1, p2, q1, q2);
            // Rounding to 5 decimals before the strict open-range tests drops meetings very near
            // an endpoint; for example, t 0.000004 rounds to 0 and is not a crossing.
            t = Math.Round(t.Value, 5);
            u = Math.Round(u.Value, 5);
            return !(t <= 0) && (t < 1) && (!(u <= 0)) && (u < 1);
        }
        /// <summary>
        /// special case, finds only the overlapping for half-lines, not the full lines
        /// </summary>
        public static (double x, double y)? GetHalfLineIntersection(
            (double x, double y) p1, (double x, double y) p2,
            (double x, double y) q1, (double x, double y) q2
             )
        {
            double? t = GetBezierParamT(p1, p2, q1, q2);
            // Only t > 0 and u > 0 are required, with no upper bound, so both lines act as rays
            // from p1 and q1 through p2 and q2, and the start points themselves are excluded.
            if (t == null || t <= 0) return null;

            double? u = GetBezierParamU(p1, p2, q1, q2);
            if (u == null || u <= 0) return null;

            var x = p1.x + t.Value * (p2.x - p1.x);
            var y = p1.y + t.Value * (p2.y - p1.y);

            return (x, y);
        }
        /// <summary>
        /// returns common contact point, simple case: no special treatment for half-lines
        /// </summary>
        public static (double x, double y)? GetLineIntersection(
            (double x, double y) p1, (double x, double y) p2,
            (double x, double y) q1, (double x, double y) q2
             )
        {
            double? t = GetBezierParamT(p1, p2, q1, q2);
            if (t == null) return null;

            double? u = GetBezierParamU(p1, p2, q1, q2);


            // The point comes from t alone on the p line; null is returned only for exactly
            // parallel lines.
            var x = p1.x + t.Value * (p2.x - p1.x);
            var y = p1.y + t.Value * (p2.y - p1.y);

            return (x, y);
        }


        public static double NormalizeAngle(double angle)
        {
            // C# % keeps the dividend's sign, so a negative remainder is moved up by 2π: -π/2
            // becomes 3π/2, giving [0, 2π).
            angle %= 2 * Math.PI;
            angle = angle< 0 ? angle + 2 * Math.PI : angle;
            return angle;
        }
        /// <summary>
        /// compare angles with clock, clockwise: returns positive if a>b, and negative if a<b
        /// </summary>
        public static double ComapareAngles(double a, double b)
        {
            a = NormalizeAngle(a);
            b = NormalizeAngle(b);
            var c = NormalizeAngle(a - b);
            // The difference is mapped into (-π, π]: a 0.1 and b 2π − 0.1 give 0.2, so a is 0.2
            // ahead of b across zero.
            c = c > Math.PI ? c - 2 * Math.PI : c;
            return c;

        }
    }
}
