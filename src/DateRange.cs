/*
 * Immutable span of time with a strictly positive duration, built from two instants or from a
 * start and a length, with operators that compare one instant against the whole span.
 */
using System;

namespace TorviVia
{
	public struct DateRange : IDateRange
	{
		public DateTime Start { get; private set; }
		public DateTime End   { get; private set; }

        /// <summary>
        /// The call to this() lets the struct constructor set the auto-properties. Equal instants
        /// are rejected, because the duration must be above zero.
        /// </summary>
        public DateRange(DateTime start, DateTime end)
            : this()
        {
            if (end <= start)
            {
                throw new ArgumentException("Duration must be a positive value");
            }

            Start = start;
            End   = end;
        }

        public DateRange(DateTime now, TimeSpan timeSpan)
            : this()
        {
            if (!(timeSpan.Ticks > 0))
            {
                throw new ArgumentException("Duration must be a positive value");
            }

            Start = now;
            // For example, a start of 10:00 plus 90 minutes gives a range ending at 11:30.
            End   = now + timeSpan;
        }
	
	    public TimeSpan Duration
	    {
	        get { return End - Start; }
	    }

	    /// <summary>
	    /// An instant is greater than the range only after End and less than it only before Start:
	    /// for 10:00–11:00, 11:00 &gt;= range is true but 11:00 &gt; range is false.
	    /// </summary>
	    public static bool operator >(DateTime time, DateRange range)
	    {
	        return time > range.End;
	    }

        public static bool operator >=(DateTime time, DateRange range)
        {
	        return time >= range.End;
        }

        public static bool operator <(DateTime time, DateRange range)
        {
            return time < range.Start;
        }

        public static bool operator <=(DateTime time, DateRange range)
        {
	        return time <= range.Start;
        }
	}
}
