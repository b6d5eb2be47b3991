/*
 * Computes the population variance of a list, dividing by the count rather than count minus one,
 * and its square root as the standard deviation. Example: 2 and 4 give mean 3, variance 1 and
 * deviation 1. An empty list makes Average throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galroza.GraphMode.Extensions
{
    public static class StatisticsExtensions
    {
        #region Public method implementations
        public static double Variance(this List<double> values)
        {
            double variance = 0;
            double average = values.Average();

            foreach (double value in values)
            {
                variance += Math.Pow(value - average, 2);
            }

            return variance / values.Count;
        }

        public static double StandardDeviation(this List<double> values)
        {
            return Math.Sqrt(values.Variance());
        }
        #endregion
    }
}
