/*
 * Circle struct with a slightly tolerant containment test for single Points and sets of Points.
 */
using System.Collections.Generic;

namespace SEC {
    public struct Circle {
	
	    /// <summary>
	    /// Contains accepts distances up to r times (1 + 1e-14), so boundary points lost to
	    /// rounding still count as inside.
	    /// </summary>
	    private const double MULTIPLICATIVE_EPSILON = 1 + 1e-14;
	
	
	    /// <summary>
	    /// A radius of -1 makes Contains false for every point.
	    /// </summary>
	    public static readonly Circle INVALID = new Circle(new Point(0, 0), -1);
	
	    public Point c;  // Center
	    public double r;  // Radius
	
	
	    public Circle(Point c, double r) {
		    this.c   = c;
		    this.r = r;
	    }
	
	    // Tests whether this circle contains the given point.
	    // Returns false if either this circle or the given point
	    // is in an invalid state (e.g. NaN values).
	    public bool Contains(Point p) {
		    return c.Distance(p) <= r * MULTIPLICATIVE_EPSILON;
	    }

	    // Tests whether this circle contains all the given points.
	    // Returns false if any point is in an invalid state.
	    public bool Contains(ICollection<Point> ps) {
		    // An empty collection returns true.
		    foreach (Point p in ps) {
			    if (!Contains(p))
				    return false;
		    }
		    return true;
	    }
    }
}
