/*
 * Holds a polygon as a list of coordinate pairs, which is closed when its last point repeats its
 * first, and offers geometric queries and in-place reshaping. Winding direction and bounding box
 * are computed on first read and cached until ResetProperties clears them; Simplify and Inflate
 * clear them after replacing Points. Distance, area and simplification-error measurements pass
 * coordinates through an optional transformer into distance units. Crossing tests, containment and
 * circumference use raw coordinates. Simplify and Inflate both build a new point list and check it
 * with IsTwisted. A twisted result goes through Untwist, which cuts away self-intersection loops
 * using GetFirstIntersection, ExecuteUntwist and RotatePath.
 */
using SEC;
using static BellaRa.LineUtils;
using static System.Math;

namespace BellaRa
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class Polygon
    {
        /// <summary>
        /// Assigning a new list here does not clear the cached Clockwise or BoundingBox, so code
        /// that replaces or edits the points must call ResetProperties.
        /// </summary>
        public List<(double, double)> Points { get; set; }
        private bool? clockwise;
        /// <summary>
        /// Computed by IsClockwise on first read and stored in clockwise, so later reads reuse the
        /// stored value until ResetProperties sets it back to null.
        /// </summary>
        public bool Clockwise { get => clockwise ?? (bool)(clockwise = IsClockwise()); private set { } }

        private (double MinX, double MinY, double MaxX, double MaxY)? boundingBox;
        /// <summary>
        /// Filled lazily from GetBoundingBox in the same way as Clockwise, in raw, untransformed
        /// coordinates.
        /// </summary>
        public (double MinX, double MinY, double MaxX, double MaxY) BoundingBox { get => boundingBox ?? (boundingBox = GetBoundingBox()).Value; private set { } }

        public Polygon()
        {
            Points = new List<(double, double)>();
        }

        public Polygon(IEnumerable<(double, double)> points)
        {
            Points = points.ToList();
        }

        public Polygon(Polygon polygon)
        {
            Points = polygon.Points.ToList();
        }

        /// <summary>
        /// Virtual so derived types can also drop their own cached values when the geometry
        /// changes.
        /// </summary>
        public virtual void ResetProperties()
        {
            clockwise = null;
            boundingBox = null;
        }

        /// <summary>
        /// Compares only the first and last points. An empty list makes First throw.
        /// </summary>
        public bool IsOpen()
        {
            return Points.First().Item1 != Points.Last().Item1 || Points.First().Item2 != Points.Last().Item2;
        }

        /// <summary>
        /// Tests every edge of this polygon against every edge of the other and returns on the
        /// first crossing. A polygon lying wholly inside the other without touching an edge gives
        /// false.
        /// </summary>
        public bool IsOverlapping(Polygon other)
        {
            for (var i = 0; i < this.Points.Count - 1; i++)
            {
                for (var j = 0; j < other.Points.Count - 1; j++)
                {
                    if (LineUtils.AreSegmentsCrossed(this.Points[i], this.Points[i + 1], other.Points[j], other.Points[j + 1]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the edges crossed by a vertical ray going up from the point; an odd count means
        /// inside. Only consecutive pairs are edges, so the closing edge counts only when the list
        /// repeats its first point.
        /// </summary>
        public bool Contains((double X, double Y) point)
        {
            var intersectionCount = 0;
            for (var i = 0; i < Points.Count() - 1; i++)
            {
                // An edge lying wholly below the point's Y cannot meet the upward ray.
                if (point.Y > this.Points[i].Item2 && point.Y > this.Points[i + 1].Item2)
                    continue;

                // Together with the next test, this keeps only edges with minX <= point.X < maxX.
                // The half-open range stops a shared vertex from being counted for both of its
                // edges, and it drops vertical edges.
                if (point.X >= this.Points[i].Item1 && point.X >= this.Points[i + 1].Item1)
                    continue;

                if (point.X < this.Points[i].Item1 && point.X < this.Points[i + 1].Item1)
                    continue;

                // Orders the ends left to right, so both slopes below are measured from the left
                // end a.
                var a = this.Points[i].Item1 < this.Points[i + 1].Item1 ? this.Points[i] : this.Points[i + 1];
                var b = this.Points[i].Item1 < this.Points[i + 1].Item1 ? this.Points[i + 1] : this.Points[i];

                var azimuthAB = Atan((b.Item2 - a.Item2) / (b.Item1 - a.Item1));
                var azimuthAP = Atan((point.Y - a.Item2) / (point.X - a.Item1));

                // A steeper angle from a to the point than from a to b puts the point above the
                // edge, where the upward ray misses it. For example, edge (0,0)-(4,4) and point
                // (2,1): atan(0.5) < atan(1), so the edge is counted.
                if (azimuthAP > azimuthAB)
                {
                    continue;
                }

                intersectionCount++;
            }

            return intersectionCount % 2 != 0;
        }

        public bool IsTwisted()
        {
            return IsTwisted(Points);
        }

        /// <summary>
        /// Flags a list that has a zero LineUtils.GetAngle result for any three consecutive points,
        /// or in which any two non-adjacent segments cross (segment j starts at least two after i).
        /// </summary>
        public static bool IsTwisted(List<(double, double)> points)
        {
            for (var i = 0; i <= points.Count - 2; i++)
            {
                if (i < points.Count - 2)
                {
                    var angle = LineUtils.GetAngle(points[i + 1], points[i], points[i + 2]);
                    if (angle == 0.0)
                        return true;
                }

                for (var j = i+2; j <= points.Count - 2; j++)
                {
                    if (LineUtils.AreSegmentsCrossed(points[i], points[i + 1], points[j], points[j + 1]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void Open()
        {
            if (IsOpen())
                return;
            // Drops the repeated closing point; a list that is already open is left as it is.
            Points = Points.Take(Points.Count - 1).ToList();
        }

        public void Close()
        {
            if (!IsOpen())
                return;
            Points.Add(Points.First());
        }

        public enum Simplification
        {
            Standard = default,
            Inner,
            Outer,
        }

        /// <summary>
        /// maxError is in transformed distance units. Zero asks for a default of 1% of the shorter
        /// bounding-box side. Any other value is capped at 49% of that side; for example, with
        /// sides 200 and 50, a default gives 0.5 and a request of 40 becomes 24.5.
        /// </summary>
        public void Simplify(
            Simplification simplification = Simplification.Standard,
            double maxError = 0)
        {
            var bboxWidthDist = CalculateDistance((BoundingBox.MinX, BoundingBox.MinY), (BoundingBox.MaxX, BoundingBox.MinY));
            var bboxHeightDist = CalculateDistance((BoundingBox.MinX, BoundingBox.MinY), (BoundingBox.MinX, BoundingBox.MaxY));
            var minBboxSize = Min(bboxWidthDist, bboxHeightDist);

            if (maxError == 0.0)
            {
                maxError = minBboxSize * 0.01;
            }
            else
            {
                maxError = Min(maxError, minBboxSize * 0.49);
            }

            if (simplification == Simplification.Standard)
            {
                var simplified = StandardSimplify(Points, maxError);
                if (!IsTwisted(simplified))
                {
                    Points = simplified;
                }
                else
                {
                    Points = Untwist(simplified);
                }
            }
            else
            {
                // Combines winding with the requested side, so that Outer on a clockwise ring and
                // Inner on a counterclockwise ring pick the same side in EnvelopeSimplify.
                var keepLeft = (this.Clockwise && simplification == Simplification.Outer) ||
                               (!this.Clockwise && simplification == Simplification.Inner);
                var simplifiedEnvelope = EnvelopeSimplify(Points, keepLeft, maxError);
                if (!IsTwisted(simplifiedEnvelope))
                {
                    Points = simplifiedEnvelope;
                }
                else
                {
                    Points = Untwist(simplifiedEnvelope);
                }

            }
            ResetProperties();
        }

        /// <summary>
        /// Offsets every edge sideways by distance, then rebuilds each vertex where neighbouring
        /// offset edges meet. It expects a closed ring, since the first vertex joins the last edge
        /// to the first.
        /// </summary>
        public void Inflate(double distance)
        {
            var isClockwise = IsClockwise();
            var inflatedExterior = new List<(double, double)>();

            // Converts the distance into grid units using the Y scale of the transformer at (0,1);
            // without a transformer that scale is 1. The sign flips for counterclockwise rings so
            // that one distance moves edges to the same side of the interior under either winding.
            var distanceLinear = distance / TransformUnits((0, 1)).Y * (isClockwise ? 1 : -1);

            for (var i = 0; i < Points.Count - 1; i++)
            {
                // The edge direction turned by a quarter turn gives the sideways direction. Both
                // ends of the edge get the same shift, so inflatedExterior holds two points per
                // edge, in order.
                var angle = GetAngle(Points[i + 1].Substract(Points[i]));
                angle += PI * 0.5;
                var polarVector = CartesianExtension.PolarToRectangular((distanceLinear, angle));
                inflatedExterior.Add((Points[i].Item1 + polarVector.Item1, Points[i].Item2 + polarVector.Item2));
                inflatedExterior.Add((Points[i + 1].Item1 + polarVector.Item1, Points[i + 1].Item2 + polarVector.Item2));
            }

            var resultPoly = new List<(double, double)>();
            // The first output vertex joins the last offset edge to the first one. When the lines
            // do not meet, the shifted start of the first edge is used instead.
            var first = LineUtils.GetLineIntersection(inflatedExterior[1], inflatedExterior[0], inflatedExterior[inflatedExterior.Count - 2], inflatedExterior[inflatedExterior.Count - 1]);
            if (first == null)
            {
                if (LineUtils.AreCollinear(inflatedExterior[1], inflatedExterior[0], inflatedExterior[inflatedExterior.Count - 2], inflatedExterior[inflatedExterior.Count - 1]))
                {
                    first = (first ?? inflatedExterior[0]);
                }
                else
                {
                    Console.WriteLine($"Parallel line inflate!!!!");
                    first = first ?? inflatedExterior[0];
                }
            }
            resultPoly.Add(first.Value);
            // Each step joins offset edge i/2 to the next one. For a closed square (5 points, 4
            // edges, 8 offset points), the steps i=0,2,4 give 3 vertices; with the first vertex
            // and the closing copy, that makes 5 points again.
            for (var i = 0; i < inflatedExterior.Count - 2; i += 2)
            {
                var intersection = LineUtils.GetLineIntersection(inflatedExterior[i], inflatedExterior[i + 1], inflatedExterior[i + 3], inflatedExterior[i + 2]);

                if (intersection != null)
                {
                    resultPoly.Add(intersection.Value);
                }
                else
                {
                    resultPoly.Add(inflatedExterior[i + 1]);
                }
            }

            resultPoly.Add(resultPoly.First());

            if (IsTwisted(resultPoly))
            {
                Points = Untwist(resultPoly);
                ResetProperties();
            }
            else
            {
                Points = resultPoly;
                ResetProperties();
            }
        }

        /// <summary>
        /// Maps grid coordinates into distance units for area, distance and simplification-error
        /// measures. When it is null, TransformUnits passes coordinates through unchanged.
        /// </summary>
        public Func<(double, double), (double, double)> CustomGridToDistanceUnitTransofmer { get; set; }

        public double GetCircumference()
        {
            return GetCircumference(Points);
        }

        /// <summary>
        /// Sums the lengths of consecutive segments in raw coordinates, so the closing edge is
        /// included only for a closed list.
        /// </summary>
        public static double GetCircumference(List<(double, double)> points)
        {
            var circumference = 0.0;
            for (var i = 0; i < points.Count - 1; i++)
            {
                circumference += Abs(LineUtils.GetDistance(points[i], points[i + 1]));
            }
            return circumference;
        }

        public double GetArea()
        {
            return GetArea(Points);
        }

        /// <summary>
        /// Shoelace sum over transformed points. prevId starts at 0, so the first step pairs point
        /// 0 with itself and adds nothing. For the closed unit square
        /// (0,0),(1,0),(1,1),(0,1),(0,0), only the edge (1,0)-(1,1) adds anything: 2*(-1) = -2, and
        /// |-2/2| = 1.
        /// </summary>
        public double GetArea(List<(double, double)> points)
        {
            var sum = 0.0;
            var prevId = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var current = this.TransformUnits(points[i]);
                var prev = this.TransformUnits(points[prevId]);
                sum += (prev.X + current.X) * (prev.Y - current.Y);
                prevId = i;
            }

            return Abs(sum / 2);
        }

        /// <summary>
        /// Smallest distance from the point to any edge, in transformed units. With fewer than two
        /// points it returns Double.MaxValue.
        /// </summary>
        public double GetDistanceTo((double, double) point)
        {
            var min = Double.MaxValue;

            for (var i = 0; i < this.Points.Count-1; i++)
            {
                min = Min(min, LineUtils.GetDistanceToSegment(TransformUnits(point), TransformUnits(this.Points[i]), TransformUnits(this.Points[i+1])));
            }

            return min;
        }

        /// <summary>
        /// Center and radius come out in raw coordinates, because the points are passed to
        /// SmallestEnclosingCircle without transformation.
        /// </summary>
        public (double X,double Y,double R) GetBoundingCircle()
        {
            var cir = SmallestEnclosingCircle.MakeCircle(Points.Select(i => new Point { x = i.Item1, y = i.Item2 }).ToList());
            return (cir.c.x, cir.c.y, cir.r);
        }


        /// <summary>
        /// Greedy line simplification. From the last kept point, the chord is stretched to the next
        /// point for as long as every skipped point stays within maxError of it. When a skipped
        /// point falls outside, the previous end is kept and becomes the new start. Inputs of under
        /// five points are returned unchanged.
        /// </summary>
        private List<(double, double)> StandardSimplify(List<(double X, double Y)> coords, double maxError)
        {
            if (coords.Count() < 5)
            {
                return coords;
            }
            var res = new List<(double X, double Y)>();
            var lastUsedIdx = 0;
            var lastDropCandidateIdx = 1;
            res.Add(coords[lastUsedIdx]);
            // The first and last points are always kept; the last is appended after the loop.
            while (lastDropCandidateIdx < coords.Count - 1)
            {
                for (var i = lastUsedIdx + 1; i <= lastDropCandidateIdx; i++)
                {
                    if (LineUtils.GetDistanceToSegment(TransformUnits(coords[i]), TransformUnits(coords[lastUsedIdx]), TransformUnits(coords[lastDropCandidateIdx + 1])) > maxError)
                    {
                        res.Add(coords[lastDropCandidateIdx]);
                        lastUsedIdx = lastDropCandidateIdx;
                        break;
                    }
                }
                lastDropCandidateIdx++;
            }
            // Add last Point
            res.Add(coords.Last());

            // A result of four or fewer points, which is at most a triangle when closed, is
            // retried with half the tolerance. Once the tolerance is below 0.001, the input is
            // returned instead: starting from 0.004, the tries are 0.002, 0.001 and 0.0005, and
            // then the original list comes back.
            if (res.Count() <= 4)
            {
                if (maxError >= 0.001)
                {
                    maxError = maxError / 2;
                    res = StandardSimplify(coords, maxError);
                }
                else
                {
                    return coords;
                }
            }
            return res;
        }

        /// <summary>
        /// Simplifies while keeping the envelope on one side. Each step either jumps along a
        /// concave run with ProcessConcaveSection, or replaces a convex run by a moved corner point
        /// from ProcessConvexSection, whichever reaches further.
        /// </summary>
        private List<(double, double)> EnvelopeSimplify(List<(double X, double Y)> coords, bool keepLeft, double maxError)
        {
            if (coords.Count() < 5)
            {
                return coords;
            }
            var lastUsedIdx = 0;
            var res = new List<(double, double)>();
            res.Add(coords[lastUsedIdx]);

            // Both helpers return an index past lastUsedIdx, so every pass moves forward and the
            // loop ends.
            while (lastUsedIdx < coords.Count - 2)
            {
                var angle = LineUtils.GetAngle(coords[lastUsedIdx], coords[lastUsedIdx + 1], coords[lastUsedIdx + 2]);
                var transformedAngle = LineUtils.GetAngle(TransformUnits(coords[lastUsedIdx]), TransformUnits(coords[lastUsedIdx + 1]), TransformUnits(coords[lastUsedIdx + 2]));
                // The sign of the turn at the next point, together with keepLeft, decides whether
                // the corner can also be cut by extending edges outward. Otherwise only the
                // concave chord scan is tried.
                if (angle > 0 && keepLeft || angle <= 0 && !keepLeft)
                {
                    var convex = ProcessConvexSection(coords, lastUsedIdx, res, maxError, out var convexMovedPoint);
                    var concave = ProcessConcaveSection(coords, lastUsedIdx, res, keepLeft, maxError);
                    if (concave >= convex)
                    {
                        lastUsedIdx = concave;
                        res.Add(coords[lastUsedIdx]);
                    }
                    else
                    {
                        if (convexMovedPoint != null)
                        {
                            res.Add(convexMovedPoint.Value);
                        }

                        lastUsedIdx = convex;
                        res.Add(coords[lastUsedIdx]);
                    }
                }
                else
                {
                    lastUsedIdx = ProcessConcaveSection(coords, lastUsedIdx, res, keepLeft, maxError);
                    res.Add(coords[lastUsedIdx]);
                }
            }
            // Appends every point after the last kept index, up to and including the final one;
            // nothing is added when lastUsedIdx is already the last index.
            while (lastUsedIdx++ < coords.Count - 1)
            {
                res.Add(coords[lastUsedIdx]);
            }

            return res;
        }

        /// <summary>
        /// Extends edge lastUsedIdx forward and edge j backward to meet at a corner, growing j
        /// while the skipped points stay within maxError of the two new legs and no leg crosses a
        /// skipped edge. It returns the index to jump to, with the corner from the last good j in
        /// movedPoint, or lastUsedIdx+1 and null when no corner fits.
        /// </summary>
        private int ProcessConvexSection(List<(double X, double Y)> coords, int lastUsedIdx, List<(double, double)> res, double maxError, out (double, double)? movedPoint)
        {
            // Too close to the end to form a corner; the scan just moves on by one point.
            if (lastUsedIdx >= coords.Count - 4)
            {
                lastUsedIdx++;
                movedPoint = null;
                return lastUsedIdx;
            }

            (double X, double Y)? maxIntersection = null;
            for (var j = lastUsedIdx + 2; j <= coords.Count - 2; j++)
            {
                // The corner from step j lies on the line through coords[j], so the point returned
                // after it, coords[j], keeps that edge's direction.
                var intersection = GetHalfLineIntersection(coords[lastUsedIdx], coords[lastUsedIdx + 1], coords[j + 1], coords[j]);
                if (intersection != null)
                {
                    // Keeps the farther of the two corners from the start point, so the corner
                    // never moves back toward it.
                    if (maxIntersection != null && LineUtils.GetDistance(coords[lastUsedIdx], intersection.Value) < LineUtils.GetDistance(coords[lastUsedIdx], maxIntersection.Value))
                    {
                        intersection = maxIntersection;
                    }

                    // Checks the skipped points from lastUsedIdx+2 to j against both legs. A
                    // failure stops the scan with the previous corner.
                    for (var i = lastUsedIdx+1; i < j; i++)
                    {
                        var dist11 = LineUtils.GetDistanceToSegment(TransformUnits(coords[i + 1]), TransformUnits(coords[lastUsedIdx]), TransformUnits(intersection.Value));
                        var dist12 = LineUtils.GetDistanceToSegment(TransformUnits(coords[i + 1]), TransformUnits(coords[j + 1]), TransformUnits(intersection.Value));
                        var dist1 = Min(dist11, dist12);
                        if (dist1 > maxError ||
                            LineUtils.AreSegmentsCrossed(coords[lastUsedIdx], intersection.Value, coords[i], coords[i+1]) ||
                            LineUtils.AreSegmentsCrossed(coords[j + 1], intersection.Value, coords[i], coords[i + 1]))
                        {
                            if (maxIntersection == null)
                            {
                                lastUsedIdx++;
                                movedPoint = null;
                                return lastUsedIdx;
                            }
                            else
                            {
                                movedPoint = maxIntersection;
                                return j;
                            }
                            
                        }
                    }
                }
                else
                {
                    if (maxIntersection == null)
                    {
                        lastUsedIdx++;
                        movedPoint = null;
                        return lastUsedIdx;
                    }
                    else
                    {
                        movedPoint = maxIntersection;
                        return j;
                    }
                }
                // Reached only when step j passed, so maxIntersection always holds the last corner
                // that still fits.
                maxIntersection = intersection;
            }
            // When every j up to the end passed, the corner is connected straight to the final
            // point.
            if (maxIntersection == null)
            {
                lastUsedIdx++;
                movedPoint = null;
                return lastUsedIdx;
            }
            else
            {
                movedPoint = maxIntersection;
                return coords.Count - 1;
            }
        }

        /// <summary>
        /// Scans ahead from lastUsedIdx and accepts a point when the direction from the anchor
        /// turns by less than a quarter turn and only toward the scanned side. Accepted points must
        /// leave all skipped points within maxError of the chord. It returns the last accepted
        /// index, which is at least lastUsedIdx+1.
        /// </summary>
        private int ProcessConcaveSection(List<(double X, double Y)> coords, int lastUsedIdx, List<(double, double)> res, bool keepLeft, double maxError)
        {
            var lastDropCandidateIdx = lastUsedIdx + 1;
            var lastValidToCut = lastDropCandidateIdx;
            var polScannedDirectionIsLeft = keepLeft;
            var currentAngle = CartesianExtension.Angle(coords[lastDropCandidateIdx].Substract(coords[lastUsedIdx]));
            
            // Rejected points are skipped without moving the anchor direction, and at most 3000 of
            // them in a row are scanned past the last accepted point.
            while (lastDropCandidateIdx < coords.Count - 1 && (lastDropCandidateIdx - lastValidToCut) < 3000)
            {
                var angleNext = CartesianExtension.Angle(coords[lastDropCandidateIdx + 1].Substract(coords[lastUsedIdx]));
                var diff = LineUtils.ComapareAngles(currentAngle, angleNext);
                var validPoint = diff > -PI / 2 && diff < PI / 2 && ((polScannedDirectionIsLeft && diff <= 0) || (!polScannedDirectionIsLeft && diff >= 0));
                
                if (validPoint)
                {
                    var perfectCutPossible = true;
                    for (var i = lastUsedIdx + 1; i <= lastDropCandidateIdx; i++)
                    {
                        if (LineUtils.GetDistanceToSegment(TransformUnits(coords[i]), TransformUnits(coords[lastUsedIdx]), TransformUnits(coords[lastDropCandidateIdx + 1])) > maxError)
                        {
                            perfectCutPossible = false;
                            break;
                        }
                    }
                    if (!perfectCutPossible)
                    {
                        return lastValidToCut;
                    }
                }
                if (validPoint)
                {
                    currentAngle = angleNext;
                    lastValidToCut = lastDropCandidateIdx + 1;
                }

                lastDropCandidateIdx++;
            }

            return lastValidToCut;
        }

        /// <summary>
        /// True when the chord from coords[lastUsedIdx] to coords[lastDropCandidateIdx+1] crosses
        /// any segment starting from lastUsedIdx through lastDropCandidateIdx.
        /// </summary>
        private static bool XingCheck(List<(double X, double Y)> coords, int lastUsedIdx, int lastDropCandidateIdx)
        {
            for (var i = lastUsedIdx; i <= lastDropCandidateIdx; i++)
            {
                if (LineUtils.AreSegmentsCrossed(coords[lastUsedIdx], coords[lastDropCandidateIdx + 1], coords[i], coords[i + 1]))
                {
                    return true;
                }
            }
            return false;
        }

        private (double X, double Y) TransformUnits((double X, double Y) coordinates)
        {
            if (this.CustomGridToDistanceUnitTransofmer == null)
            {
                return coordinates;
            }
            return this.CustomGridToDistanceUnitTransofmer(coordinates);
        }

        private double CalculateDistance((double X, double Y) a, (double X, double Y) b)
        {
            return LineUtils.GetDistance(TransformUnits(a), TransformUnits(b));
        }
        /// <summary>
        /// Splits at the first crossing into a loop and a remainder, recursing on both and
        /// collecting each part that has no crossing into loops.
        /// </summary>
        private void SplitTwistedPoly(List<(double, double)> points, List<List<(double, double)>> loops)
        {
            var intersection = GetFirstIntersection(points);

            // is simple
            if (intersection == null)
            {
                loops.Add(points);
                return;
            }

            var intersectionPoint = LineUtils.GetLineIntersection(points[intersection.Value.Item1], points[intersection.Value.Item1 + 1], points[intersection.Value.Item2], points[intersection.Value.Item2 + 1]);
            // Points between the two crossing segments. For a crossing between segments 1 and 4,
            // this gives p2, p3 and p4, which are then wrapped as X, p2, p3, p4, X, where X is the
            // crossing point.
            var clockwisePoly = points.Skip(intersection.Value.Item1 + 1).Take(intersection.Value.Item2 - intersection.Value.Item1).ToArray();
            // The remainder keeps the points before index i, then X, then the points after segment
            // j.
            var notClockwise = points.Take(intersection.Value.Item1).Concat(new[] { intersectionPoint.Value }).Concat(points.Skip(intersection.Value.Item2 + 1));
            clockwisePoly =  (new[] { intersectionPoint.Value }).Concat(clockwisePoly).Concat(new[] { intersectionPoint.Value }).ToArray();

            SplitTwistedPoly(clockwisePoly.ToList(), loops);
            SplitTwistedPoly(notClockwise.ToList(), loops);
        }

        /// <summary>
        /// Untwists, and retries from rotated starting points when the result keeps under a quarter
        /// of the points. It records the rotation whose result had the longest circumference, and
        /// uses that rotation if the loop stops after running through all rotations.
        /// </summary>
        private List<(double, double)> Untwist(List<(double, double)> points)
        {
            // A copy is needed because RotatePath removes the closing point from the list it is
            // given.
            var initial = points.ToList();
            var firstResult = ExecuteUntwist(points);
            var offset = 0;
            var maxCircumference = (GetCircumference(firstResult), offset);
            // A result shorter than points means a crossing was cut, so GetFirstIntersection below
            // always finds one.
            while (firstResult.Count < points.Count / 4 && offset < points.Count)
            {
                var circumference = GetCircumference(firstResult);
                if (circumference > maxCircumference.Item1)
                {
                    maxCircumference = (circumference, offset);
                }
                var intersection = GetFirstIntersection(points);
                offset += intersection.Value.Item1 + 1;
                points = RotatePath(points, intersection.Value.Item1 + 1);
                firstResult = ExecuteUntwist(points);
            }
            if (offset >= points.Count)
            {
                firstResult = ExecuteUntwist(RotatePath(initial, maxCircumference.Item2));
            }
            return firstResult;
        }

        /// <summary>
        /// Rotates a path so that index newFirst comes first. A closed path is reopened, rotated
        /// and re-closed: [A,B,C,D,A] with newFirst 1 gives [B,C,D,A,B]. The closing point is
        /// removed from the caller's list.
        /// </summary>
        private static List<(double, double)> RotatePath(List<(double, double)> points, int newFirst)
        {
            var isClosed = false;
            if (points.First().Item1 == points.Last().Item1 && points.First().Item2 == points.Last().Item2)
            {
                isClosed = true;
                points.RemoveAt(points.Count - 1);
            }
            var newPoly2 = points.Skip(newFirst).Concat(points.Take(newFirst));
            if (isClosed)
            {
                var list = newPoly2.ToList();
                list.Add(points[newFirst]);
                return list;
                
            }
            return newPoly2.ToList();
        }

        /// <summary>
        /// Repeatedly cuts out the loop at the first crossing found at or after offset, keeping the
        /// outer path joined at the crossing point, until no crossing remains.
        /// </summary>
        private List<(double, double)> ExecuteUntwist(List<(double, double)> points, int offset = 0)
        {
            offset = Max(0, offset);
            var intersection = GetFirstIntersection(points, offset);

            // is simple
            if (intersection == null)
            {
                return points;
            }

            var intersectionPoint = LineUtils.GetLineIntersection(points[intersection.Value.Item1], points[intersection.Value.Item1 + 1], points[intersection.Value.Item2], points[intersection.Value.Item2 + 1]);
            var filtered = points.Take(intersection.Value.Item1).Concat(new[] { intersectionPoint.Value }).Concat(points.Skip(intersection.Value.Item2 + 1));
            // indexShift is the number of points removed. The next scan starts just before the
            // splice, and a negative start is clamped to zero at the top.
            var indexShift = points.Count() - filtered.Count();
            return ExecuteUntwist(filtered.ToList(), intersection.Value.Item1 - indexShift - 1);
        }

        /// <summary>
        /// Returns the first pair of non-adjacent segments (i, j) with j &gt;= i+2 that cross,
        /// scanning i from offset; null when there is none.
        /// </summary>
        private (int,int)? GetFirstIntersection(List<(double, double)> points, int offset = 0)
        {
            for (var i = offset; i <= points.Count - 2; i++)
            {

                for(var j = i+2; j <= points.Count - 2; j++)
                {
                    if (LineUtils.AreSegmentsCrossed(points[i], points[i + 1], points[j], points[j + 1]))
                    {
                        return (i, j);
                    }
                        
                }
                
            }

            return null;
        }

        /// <summary>
        /// Starts from inverted extremes so that any point replaces them. An empty list returns
        /// (MaxValue, MaxValue, MinValue, MinValue).
        /// </summary>
        private (double MinX, double MinY, double MaxX, double MaxY) GetBoundingBox()
        {
            var result = (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
            foreach (var point in Points)
            {
                result.Item1 = point.Item1 < result.Item1 ? point.Item1 : result.Item1;
                result.Item2 = point.Item2 < result.Item2 ? point.Item2 : result.Item2;
                result.Item3 = point.Item1 > result.Item3 ? point.Item1 : result.Item3;
                result.Item4 = point.Item2 > result.Item4 ? point.Item2 : result.Item4;
            }

            return result;
        }

        /// <summary>
        /// Signed sum of (x2-x1)(y2+y1) over consecutive pairs; positive means clockwise with Y
        /// pointing up. For (0,0),(0,1),(1,1),(1,0),(0,0), only the top edge adds 1*2 = 2, so the
        /// result is true.
        /// </summary>
        private bool IsClockwise()
        {
            var sum = 0.0;
            for (var i = 1; i < Points.Count; i++)
            {
                sum += (Points[i].Item1 - Points[i - 1].Item1) * (Points[i].Item2 + Points[i - 1].Item2);
            }

            return sum > 0;
        }
    }
}
