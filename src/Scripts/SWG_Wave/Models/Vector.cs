/*
 * Holds a point of three doubles and provides two helpers that drop neighbouring near-duplicates
 * from a point list. Both helpers work on new Vector objects, so the caller's list and its items
 * are left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SWG_Wave
{
    public class Vector
    {
        public double X;
        public double Y;
        public double Z;

        public Vector()
        {
            X = 0.0;
            Y = 0.0;
            Z = 0.0;
        }

        public Vector(double x, double y)
        {
            X = x;
            Y = y;
            Z = 0.0;
        }

        public Vector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Removes an item when X and Y are both within 1e-6 of its previous or next item; Z is
        /// ignored. Only neighbours are compared, so equal points that are not adjacent all remain.
        /// </summary>
        public static List<Vector> removeDoubles(List<Vector> vectors)
        {
            List<Vector> vectorsCopy = new List<Vector>();
            foreach (Vector v in vectors)
            {
                vectorsCopy.Add(new Vector(v.X, v.Y, v.Z));
            }
            int i = 0;
            while (i < vectorsCopy.Count())
            {
                // After a removal, i stays put so the item that shifted into place is checked too.
                // As a result a run of equal points collapses to its last member: [A, A, B]
                // becomes [A, B].
                if (i != 0 && Math.Abs(vectorsCopy[i].X - vectorsCopy[i - 1].X) < 0.000001 && Math.Abs(vectorsCopy[i].Y - vectorsCopy[i - 1].Y) < 0.000001)
                {
                    vectorsCopy.RemoveAt(i);
                }
                else if (i != vectorsCopy.Count() - 1 && Math.Abs(vectorsCopy[i].X - vectorsCopy[i + 1].X) < 0.000001 && Math.Abs(vectorsCopy[i].Y - vectorsCopy[i + 1].Y) < 0.000001)
                {
                    vectorsCopy.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            return vectorsCopy;
        }

        /// <summary>
        /// Compares only X, and copies only X and Y, so every returned Vector has Z set to 0.
        /// </summary>
        public static List<Vector> removeXDoubles(List<Vector> vectors)
        {
            List<Vector> vectorsCopy = new List<Vector>();
            foreach (Vector v in vectors)
            {
                vectorsCopy.Add(new Vector(v.X, v.Y));
            }
            int i = 0;
            while (i < vectorsCopy.Count())
            {
                // Same collapsing as removeDoubles: of each run of neighbouring equal X values,
                // only the last point is kept.
                if (i != 0 && Math.Abs(vectorsCopy[i].X - vectorsCopy[i - 1].X) < 0.000001)
                {
                    vectorsCopy.RemoveAt(i);
                }
                else if (i != vectorsCopy.Count() - 1 && Math.Abs(vectorsCopy[i].X - vectorsCopy[i + 1].X) < 0.000001)
                {
                    vectorsCopy.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            return vectorsCopy;
        }
    }
}
