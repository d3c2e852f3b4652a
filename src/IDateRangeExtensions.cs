/*
 * Operations on date ranges that treat both ends as inclusive: overlap tests, membership of an
 * instant, and the intersection of two ranges.
 */
using System;

namespace TorviVia
{
	public static class IDateRangeExtensions
	{
		/// <summary>
		/// Ranges overlap unless one ends before the other starts, so ranges that only touch count
		/// as overlapping.
		/// </summary>
		public static bool Overlaps(this IDateRange range1, IDateRange range2)
		{
			if (range2.End < range1.Start)
            {
                return false;
            }

			if (range2.Start > range1.End)
            {
                return false;
            }

			return true;
		}

		public static bool IsInRange(this IDateRange range1, DateTime datetime)
        {
            if (range1.Start <= datetime && datetime <= range1.End)
            {
                return true;
            }

            return false;
        }

		/// <summary>
		/// Returns the intersection, or null when there is no overlap: 09:00–12:00 clipped with
		/// 10:00–14:00 gives 10:00–12:00.
		/// </summary>
		public static IDateRange Clip(this IDateRange range1, IDateRange range2)
		{
			if (!Overlaps(range1, range2))
			{
			    return null;
			}

			DateTime start = range1.Start < range2.Start
				? range2.Start : range1.Start;

			DateTime end = range1.End > range2.End
				? range2.End   : range1.End;

			return new DateRange(start, end);
		}
	}
}
