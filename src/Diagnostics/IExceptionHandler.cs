/*
 * Declares a handler that receives an exception with its HTTP request and exposes its exclude
 * rules.
 */
using System;
using System.Web;
using System.Collections.Generic;

namespace TorviVia.Diagnostics
{
    public interface IExceptionHandler
    {
        void HandleException(Exception ee, HttpRequest request);

        IList<ExceptionHandlerExclude> Excludes { get; }
    }
}
