/*
 * Declares a check that tells whether a given date counts as a working day.
 */
using System;

namespace TorviVia
{
    public interface IWorkingdayProvider
    {
        bool IsWorkingDay(DateTime day);
    }
}
