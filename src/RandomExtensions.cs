/*
 * Wraps one shared Random, seeded from the current time's hash, behind static helpers for int and
 * double ranges.
 */
using System;

namespace DraroVia
{
    public static class RandomExtensions
    {
        private static Random _Random = new Random(DateTime.Now.GetHashCode());

        /// <summary>
        /// Scales NextDouble into [min, max); for example, min 2, max 4 and a draw of 0.5 give 3.
        /// </summary>
        public static double Random(double min, double max)
        {
            return min + (max - min) * NextDouble();
        }

        public static int Random(int min, int max)
        {
            return _Random.Next(min, max);
        }

        public static int Next()
        {
            return _Random.Next();
        }

        public static double NextDouble()
        {
            return _Random.NextDouble();
        }
    }
}
