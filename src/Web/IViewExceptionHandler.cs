/*
 * Declares a receiver to which a view can hand exceptions, one at a time.
 */
using System;

namespace TorviVia.Web
{
    public interface IViewExceptionHandler
    {
        void AddException(Exception ee);
    }
}
