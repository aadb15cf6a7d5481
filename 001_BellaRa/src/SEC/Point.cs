/*
 * Plain 2D point with vector difference, Euclidean distance and cross product.
 */
using System;

namespace SEC {

	public struct Point {
		
		public double x, y;
		
		
		public Point(double x, double y) {
			this.x = x;
			this.y = y;
		}
		
		
		// Returns the vector difference this - p.
		public Point Subtract(Point p) {
			return new Point(x - p.x, y - p.y);
		}
		
		
		// Returns the Euclidean distance between this and p.
		public double Distance(Point p) {
			double dx = x - p.x;
			double dy = y - p.y;
			return Math.Sqrt(dx*dx + dy*dy);
		}
        /// <summary>
        /// Z part of the 2D cross product: positive when p lies counterclockwise from this vector.
        /// </summary>
        public double Cross(Point p)
        {
            return x * p.y - y * p.x;
        }
    }
}
