/*
 * Lists date-time units from year down to second, largest first, in declaration order.
 */
namespace TorviVia
{
    public enum DateTimeRoundOption
    {
        Year,

        Month,

        Day,

        Hour,

        Minute,

        Second
    }
}
