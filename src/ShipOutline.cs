/*
 * Generates a random ship hull outline and turns it into integer tiles. Generate picks a width and
 * random control points above and below the x axis. It joins them into one closed Catmull-Rom loop
 * plus open upper and lower splines, then calls GatherHullTiles. That method samples the loop
 * through GetHullPoints and marks tiles whose edges cross the sampled polyline as border tiles. It
 * keeps tiles whose centres pass an even-odd ray test as hull tiles and tracks their extent. All
 * properties are set only by Generate, so they stay null or default until it has run.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Derelicts
{
    public class ShipOutline
    {
        public ShipOutlineParameters Parameters
        {
            get; private set;
        }

        public CatmullRomSpline HullSpline
        {
            get; private set;
        }

        public CatmullRomSpline UpperHullSpline
        {
            private set; get;
        }

        public CatmullRomSpline LowerHullSpline
        {
            private set; get;
        }

        /// <summary>
        /// Tiles counted as inside the hull; tiles crossed by the outline are never in this list.
        /// </summary>
        public List<Vector2i> HullTiles
        {
            get; private set;
        }

        /// <summary>
        /// Tiles with at least one edge crossing the sampled hull outline, each listed once.
        /// </summary>
        public List<Vector2i> BorderTiles
        {
            private set; get;
        }

        /// <summary>
        /// Smallest x and largest y among the hull tiles; stays at (1000000, -1000000) when no tile
        /// lies inside.
        /// </summary>
        public Vector2i TopLeft
        {
            get; private set;
        }

        /// <summary>
        /// Largest x and smallest y among the hull tiles, or (-1000000, 1000000) when there are
        /// none.
        /// </summary>
        public Vector2i BottomRight
        {
            get; private set;
        }

        public void Generate(ShipOutlineParameters parameters)
        {
            Parameters = parameters;
            // The random width fixes the endpoints at (-width/2, 0) and (width/2, 0); the upper
            // and lower lists both start at the left one.
            float width = UnityEngine.Random.Range(Parameters.minWidth, Parameters.maxWidth);
            Vector2 leftSpline = new Vector2(-width / 2, 0);
            Vector2 rightSpline = new Vector2(width / 2, 0);

            List<Vector2> hullPoints = new List<Vector2>();
            List<Vector2> upperPoints = new List<Vector2>();
            List<Vector2> lowerPoints = new List<Vector2>();

            upperPoints.Add(leftSpline);
            lowerPoints.Add(leftSpline);

            // Unity's integer Random.Range excludes its maximum, so each side gets from
            // minControlPoints to maxControlPoints - 1 interior points.
            int numUpperPoints = UnityEngine.Random.Range(Parameters.minControlPoints, Parameters.maxControlPoints);
            int numLowerPoints = UnityEngine.Random.Range(Parameters.minControlPoints, Parameters.maxControlPoints);
            // Interior x positions are spread evenly in n + 1 steps, from a start that may lie
            // left of the left endpoint to an end that may lie right of the right one. For
            // example, width 10, a left stretch of 1 and a right stretch of 2 give xpos -6 and end
            // 7; with 3 points, xstep is 3.25, putting points near -2.75, 0.5 and 3.75.
            float xpos = -width/2 - UnityEngine.Random.Range(0, Parameters.leftStretchFactor * width);
            float xstep = ((width / 2 + UnityEngine.Random.Range(0, Parameters.rightStretchFactor * width)) - xpos) / (numUpperPoints + 1);
            
            for (int i = 1; i <= numUpperPoints; i++)
            {
                // Jitter of at most a quarter step keeps neighbouring points in x order, and y
                // comes from the positive height range.
                float xSplinePos = xpos + i * xstep + UnityEngine.Random.Range(-xstep / 4, xstep / 4);
                Vector2 midSpline = new Vector2(xSplinePos, UnityEngine.Random.Range(Parameters.minHeight, Parameters.maxHeight));
                upperPoints.Add(midSpline);
            }

            upperPoints.Add(rightSpline);

            // With symmetry the lower side mirrors the upper interior points across the x axis,
            // skipping both endpoints, so its point count follows the upper side.
            if (parameters.verticalSymmetry)
            { 
                for (int i = 1; i < upperPoints.Count - 1; i++)
                {
                   lowerPoints.Add(new Vector2(upperPoints[i].x, -upperPoints[i].y));
                }

            } else
            {
                xpos = -width / 2 - UnityEngine.Random.Range(0, Parameters.leftStretchFactor * width);
                xstep = ((width / 2 + UnityEngine.Random.Range(0, Parameters.rightStretchFactor * width)) - xpos) / (numLowerPoints + 1);

                for (int i = 1; i <= numLowerPoints; i++)
                {
                    // Lower points get a third-step jitter, still small enough to keep x order,
                    // and heights drawn from the negated range.
                    float xSplinePos = xpos + i * xstep + UnityEngine.Random.Range(-xstep / 3, xstep / 3);
                    Vector2 midSpline = new Vector2(xSplinePos, UnityEngine.Random.Range(-Parameters.minHeight, -Parameters.maxHeight));
                    lowerPoints.Add(midSpline);
                }
            }

            // The closed loop runs left endpoint, upper points, right endpoint, then the lower
            // interior points backwards. Index 0 of the lower list is skipped because the loop
            // closes back to the left endpoint itself. Lower points [left, L1, L2] give the loop
            // [left, U1, U2, right, L2, L1].
            hullPoints.AddRange(upperPoints);
            for (int i=lowerPoints.Count-1; i > 0; i--)
            {
                hullPoints.Add(lowerPoints[i]);
            }
            // The right endpoint joins the lower list only after the loop is built, so the loop
            // holds it once while the open lower spline still ends there.
            lowerPoints.Add(rightSpline);
            
            HullSpline = new CatmullRomSpline(hullPoints, true);
            UpperHullSpline = new CatmullRomSpline(upperPoints, false);
            LowerHullSpline = new CatmullRomSpline(lowerPoints, false);

            GatherHullTiles();
        }

        public List<Vector2> GetHullPoints()
        {
            // Maps smoothness 0..1 to a GetPoints argument of 1..11; 0.5 gives 6.
            float step = Parameters.smoothness * 10 + 1;
            return HullSpline.GetPoints(step);
        }

        private void GatherHullTiles()
        {
            // Sentinels that any real tile replaces: tl tracks the minimum x and maximum y, br the
            // maximum x and minimum y.
            Vector2i tl = new Vector2i(1000000, -1000000);
            Vector2i br = new Vector2i(-1000000, 1000000);
            HullTiles = new List<Vector2i>();

            List<Vector2> hullPoints = GetHullPoints();
            // A default Bounds is a zero-size box at the origin, so the encapsulated box contains
            // (0, 0) as well as every sampled point.
            Bounds bounds = new Bounds();
            HashSet<Vector2i> borderTiles = new HashSet<Vector2i>();

            foreach(Vector2 pt in hullPoints)
            {
                bounds.Encapsulate(pt);
            }

            // Flooring both corners gives an inclusive range of tile indices; tile (x, y) covers
            // the unit square from (x, y) to (x + 1, y + 1).
            Vector2i botLeftHull = new Vector2i(Mathf.FloorToInt(bounds.min.x), Mathf.FloorToInt(bounds.min.y));
            Vector2i topRightHull = new Vector2i(Mathf.FloorToInt(bounds.max.x), Mathf.FloorToInt(bounds.max.y));

            for (int x = botLeftHull.x; x <= topRightHull.x; x++)
            {
                for (int y = botLeftHull.y; y <= topRightHull.y; y++)
                {
                    Vector2i tile = new Vector2i(x, y);
                    if (borderTiles.Contains(tile))
                    {
                        continue;
                    }

                    // A tile crossed by the outline goes into the border set and skips the inside
                    // test, so HullTiles and BorderTiles never overlap.
                    if (SplineIntersectsTile(hullPoints, tile))
                    {
                        borderTiles.Add(tile);
                        continue;
                    }

                    // Tile centres sit at half-integer coordinates, so the centre is never the
                    // origin and normalized yields a unit vector.
                    Vector2 tileCenter = new Vector2(x + .5f, y + .5f);
                    // The ray ends 100 units from the origin in the direction opposite the tile
                    // centre, not at an offset from the centre itself.
                    Vector2 rayEnd = -tileCenter.normalized * 100f;
                    int numIntersections = 0;

                    // Counting crossings between the ray and each pair of consecutive sampled
                    // points applies the even-odd rule: an odd count means the centre is inside.
                    for (int i = 1; i < hullPoints.Count; i++)
                    {
                        Vector2 pt1 = hullPoints[i-1];
                        Vector2 pt2 = hullPoints[i];

                        if (LineSegmentIntersect(tileCenter, rayEnd, pt1, pt2))
                        {
                            numIntersections++;
                        }
                    }

                    if (numIntersections % 2 > 0)
                    {
                        HullTiles.Add(tile);
                        if (tile.x < tl.x)
                            tl.x = tile.x;
                        if (tile.y > tl.y)
                            tl.y = tile.y;
                        if (tile.x > br.x)
                            br.x = tile.x;
                        if (tile.y < br.y)
                            br.y = tile.y;
                    }
                }
            }

            TopLeft = tl;
            BottomRight = br;
            BorderTiles = new List<Vector2i>();
            BorderTiles.AddRange(borderTiles);
        }

        /// <summary>
        /// Tests the tile's left, top, right and bottom edges in turn, stopping at the first that
        /// crosses the outline.
        /// </summary>
        private bool SplineIntersectsTile(List<Vector2> points, Vector2i tile)
        {

            return LineSegmentIntersectsSpline(new Vector2(tile.x, tile.y), new Vector2(tile.x, tile.y + 1), points) ||
            LineSegmentIntersectsSpline(new Vector2(tile.x, tile.y + 1), new Vector2(tile.x + 1, tile.y + 1), points) ||
            LineSegmentIntersectsSpline(new Vector2(tile.x + 1, tile.y + 1), new Vector2(tile.x + 1, tile.y), points) ||
            LineSegmentIntersectsSpline(new Vector2(tile.x + 1, tile.y), new Vector2(tile.x, tile.y), points);
        }

        /// <summary>
        /// Walks the sampled outline as segments between consecutive points and returns on the
        /// first crossing; fewer than two points never cross.
        /// </summary>
        private bool LineSegmentIntersectsSpline(Vector2 p1, Vector2 p2, List<Vector2> points)
        {
            for (int i=1; i<points.Count; i++)
            {
                if (LineSegmentIntersect(p1, p2, points[i-1], points[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Solves p1 + a(p2 - p1) = p3 + b(p4 - p3) with Cramer's rule, where a = alphaNumerator /
        /// denom and b = betaNumerator / denom. It reports a hit when both lie in [0, 1], endpoints
        /// included. For (0,0)-(2,0) against (1,-1)-(1,1), numerators 2 and 2 over denom 4 give a =
        /// b = 0.5, a hit.
        /// </summary>
        private bool LineSegmentIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
        {
            Vector2 p21 = p2 - p1;
            Vector2 p34 = p3 - p4;
            Vector2 p13 = p1 - p3;

            float alphaNumerator = p34.y * p13.x - p34.x * p13.y;
            float denom = p21.y * p34.x - p21.x * p34.y;
            float betaNumerator = p21.x * p13.y - p21.y * p13.x;

            // A zero denominator means parallel or collinear segments, which count as not
            // intersecting even when they overlap.
            if (denom == 0f)
            {
                return false;
            }

            // Comparing the numerators with denom in the direction that matches its sign checks 0
            // <= a, b <= 1 without dividing.
            if (denom > 0f)
            {
                if (alphaNumerator < 0f || alphaNumerator > denom)
                {
                    return false;
                }

                if (betaNumerator < 0f || betaNumerator > denom)
                {
                    return false;
                }
            }
            else
            {
                if (alphaNumerator > 0f || alphaNumerator < denom)
                {
                    return false;
                }

                if (betaNumerator > 0f || betaNumerator < denom)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
