/*
 * Extension methods that test whether two doubles lie within a tolerance of each other, with
 * 0.00001 as the default.
 */
using System;

namespace Valrabex.AvataxLogic.Common
{
    public static class ExtensionMethods
    {
        public static bool IsApproximatelyEqualTo(this double initialValue, double value)
        {
            return IsApproximatelyEqualTo(initialValue, value, 0.00001);
        }

        public static bool IsApproximatelyEqualTo(this double initialValue, double value, double maximumDifferenceAllowed)
        {
            // The test is strict, so a difference equal to the limit is not a match, and a limit
            // of zero or less never returns true.
            return (Math.Abs(initialValue - value) < maximumDifferenceAllowed);
        }
    }
}
