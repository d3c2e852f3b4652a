/*
 * Describes a time span through its start, its end and its duration.
 */
using System;

namespace TorviVia
{
    public interface IDateRange
    {
        DateTime Start { get; }

        DateTime End { get; }

        TimeSpan Duration { get; }
    }
}
