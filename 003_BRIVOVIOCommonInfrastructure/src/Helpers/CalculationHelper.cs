using System;

namespace BRIVOVIO.Common.Helpers
{
    public static class CalculationHelper
    {
        /// <summary>
        /// 四舍五入: rounds to pointLength decimals, halves away from zero.
        /// </summary>
        public static decimal GetRound(decimal value, int pointLength)
        {
            return Math.Round(value, pointLength, MidpointRounding.AwayFromZero);
        }
    }
}
