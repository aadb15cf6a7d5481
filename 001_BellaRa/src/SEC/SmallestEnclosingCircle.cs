/*
 * Smallest circle that encloses a set of points, by the randomized incremental method: the points
 * are taken in random order, and a point that lies outside the circle found so far must lie on the
 * new circle's edge, which is then found again from circles through one, two and three points.
 */
using System;
using System.Collections.Generic;

namespace SEC
{
    public static class SmallestEnclosingCircle
    {
        // Returns Circle.INVALID for no points.
        public static Circle MakeCircle(IList<Point> points)
        {
            var ps = new List<Point>(points);
            var random = new Random();
            for (int i = ps.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                var t = ps[i]; ps[i] = ps[j]; ps[j] = t;
            }

            var c = Circle.INVALID;
            for (int i = 0; i < ps.Count; i++)
            {
                if (c.Contains(ps[i])) continue;
                // ps[i] is on the edge of the circle around ps[0..i]
                c = new Circle(ps[i], 0);
                for (int j = 0; j < i; j++)
                {
                    if (c.Contains(ps[j])) continue;
                    // ps[i] and ps[j] are on the edge of the circle around ps[0..j]
                    c = Diameter(ps[i], ps[j]);
                    for (int k = 0; k < j; k++)
                    {
                        if (!c.Contains(ps[k]))
                            c = Circumcircle(ps[i], ps[j], ps[k]);
                    }
                }
            }
            return c;
        }

        private static Circle Diameter(Point a, Point b)
        {
            var centre = new Point((a.x + b.x) / 2, (a.y + b.y) / 2);
            return new Circle(centre, Math.Max(centre.Distance(a), centre.Distance(b)));
        }

        private static Circle Circumcircle(Point a, Point b, Point c)
        {
            var ab = b.Subtract(a);
            var ac = c.Subtract(a);
            var d = 2 * ab.Cross(ac);
            if (d == 0)
            {
                // collinear: the circle over the two points farthest apart
                var best = Diameter(a, b);
                foreach (var other in new[] { Diameter(a, c), Diameter(b, c) })
                    if (other.r > best.r) best = other;
                return best;
            }
            var ab2 = ab.x * ab.x + ab.y * ab.y;
            var ac2 = ac.x * ac.x + ac.y * ac.y;
            var centre = new Point(a.x + (ac.y * ab2 - ab.y * ac2) / d, a.y + (ab.x * ac2 - ac.x * ab2) / d);
            return new Circle(centre, Math.Max(centre.Distance(a), Math.Max(centre.Distance(b), centre.Distance(c))));
        }
    }
}
