/*
 * Defines the chest placement rectangle, x 0.08–0.92 and y 0.25–0.96 in projected torso units,
 * plus the facing threshold. ClippedArea clips a triangle against the rectangle's four edges one
 * at a time, then measures what remains with the shoelace formula.
 */
using System.Collections.Generic;

namespace MarkYourGear
{
    // Primitive chest-printing predicates.
    internal static class ChestRegion
    {
        internal static bool Contains(float x, float y)
        {
            // All four bounds are inclusive.
            return x >= 0.08f && x <= 0.92f && y >= 0.25f && y <= 0.96f;
        }

        // normalZ is the dot product of the surface normal with the torso's
        // outward axis. Each side accepts only surfaces clearly facing it.
        internal static bool Facing(float normalZ, bool front)
        {
            // A value of 0.2 is rejected by both sides, so surfaces nearly edge-on to the torso
            // are never printed.
            return front ? normalZ > 0.25f : normalZ < -0.25f;
        }

        internal static bool Accept(float x, float y, float normalZ, bool front = false)
        {
            return Contains(x, y) && Facing(normalZ, front);
        }

        // Area of a projected triangle after clipping to the placement
        // rectangle. A vertex on a boundary counts as inside.
        internal static float ClippedArea(float ax, float ay, float bx, float by, float cx, float cy)
        {
            var polygon = new List<Point> { new Point(ax, ay), new Point(bx, by), new Point(cx, cy) };
            // Each pass clips against one edge. An empty polygon stops early and yields area 0.
            for (int edge = 0; edge < 4 && polygon.Count > 0; edge++)
            {
                var clipped = new List<Point>();
                var previous = polygon[polygon.Count - 1];
                // Distance is signed, and zero or positive means inside that edge.
                float previousDistance = Distance(previous, edge);
                foreach (var current in polygon)
                {
                    float currentDistance = Distance(current, edge);
                    bool currentInside = currentDistance >= 0f;
                    bool previousInside = previousDistance >= 0f;
                    if (currentInside != previousInside)
                    {
                        // currentInside != previousInside guarantees the denominator is nonzero.
                        float t = previousDistance / (previousDistance - currentDistance);
                        clipped.Add(new Point(previous.X + (current.X - previous.X) * t, previous.Y + (current.Y - previous.Y) * t));
                    }
                    if (currentInside) clipped.Add(current);
                    previous = current;
                    previousDistance = currentDistance;
                }
                polygon = clipped;
            }
            float twiceArea = 0f;
            for (int i = 0; i < polygon.Count; i++)
            {
                var p = polygon[i];
                var q = polygon[(i + 1) % polygon.Count];
                // The shoelace sum, made absolute to accept either winding. For (0.1,0.3),
                // (0.5,0.3) and (0.1,0.7), twice the area is 0.16, giving 0.08.
                twiceArea += p.X * q.Y - q.X * p.Y;
            }
            return System.Math.Abs(twiceArea) * 0.5f;
        }

        private static float Distance(Point p, int edge)
        {
            // Edges 0–3 are left, right, bottom and top, each positive on the rectangle's side.
            switch (edge)
            {
                case 0: return p.X - 0.08f;
                case 1: return 0.92f - p.X;
                case 2: return p.Y - 0.25f;
                default: return 0.96f - p.Y;
            }
        }

        private readonly struct Point
        {
            internal readonly float X, Y;
            internal Point(float x, float y) { X = x; Y = y; }
        }
    }
}
