/*
 * Works as an ASP.NET HTTP module. When its configuration section is enabled, it rebuilds a shared
 * static list of exception handlers and subscribes to the application's Error event. The list
 * holds the handlers registered through AddExceptionHandler plus the mailer and SQL handlers from
 * the configuration. On an error, an HttpException is unwrapped to its inner exception and passed
 * to LogError. LogError offers the error to each handler whose exclude rules do not match, and a
 * failing handler is traced without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;

namespace TorviVia.Diagnostics
{
    public class ExceptionHandlerModule : IHttpModule
    {
        /// <summary>
        /// Shared by every module instance; Init runs once per HttpApplication instance and refills
        /// this list each time, so all reads and writes lock on it.
        /// </summary>
        private static IList<IExceptionHandler> __handlers = new List<IExceptionHandler>();

        /// <summary>
        /// Handlers added through AddExceptionHandler, kept when Init rebuilds the list.
        /// </summary>
        private static IList<IExceptionHandler> __addedHandlers = new List<IExceptionHandler>();

        #region IHttpModule Members

        public void Init(HttpApplication context)
        {
            // add all environment handlers
            // should error reporting be enabled?
            var config = ConfigurationSectionHandler<ExceptionHandlerConfiguration>.GetConfiguration("torviVia/exceptionHandlerConfiguration");
            // With the section missing or disabled, the list is left as is and Error is not
            // hooked, but LogError can still be called directly with any added handlers.
            if (config != null && config.Enabled)
            {
                lock (__handlers)
                {
                    // resetting list
                    __handlers.Clear();
                    // Re-adding from __addedHandlers first keeps handlers registered before this
                    // Init after the Clear.
                    foreach (var handler in __addedHandlers)
                        __handlers.Add(handler);

                    // adding handlers
                    if (config.Mailer != null)
                        __handlers.Add(new ExceptionHandlerMailer(config.Mailer));

                    if (config.Sql != null)
                        __handlers.Add(new ExceptionHandlerSql(config.Sql));
                }

                // hooking up the Error event
                context.Error += new EventHandler(context_Error);
            }
        }

        /// <summary>
        /// Handlers added here are kept when Init rebuilds the list.
        /// </summary>
        public static void AddExceptionHandler(IExceptionHandler handler)
        {
            // One lock covers both adds, so a concurrent Init cannot clear the list between them.
            lock (__handlers)
            {
                __addedHandlers.Add(handler);
                __handlers.Add(handler);
            }
        }

        public void Dispose()
        {
        }

        #endregion IHttpModule Members

        /// <summary>
        /// Runs on HttpApplication.Error; sender is the application that raised the error.
        /// </summary>
        private void context_Error(object sender, EventArgs e)
        {
            var context = (HttpApplication)sender;

            // determining the last error
            var error = context.Server.GetLastError();

            // error-handling insurance
            if (error is HttpException && error.InnerException != null)
                error = error.InnerException;

            // passing the error to the handler
            LogError(error);
        }

        /// <summary>
        /// The lock is held while every handler runs, so a slow handler delays other threads'
        /// logging and Init.
        /// </summary>
        public static void LogError(Exception error)
        {
            //logging on all handlers
            lock (__handlers)
            {
                foreach (var currentHandler in
                    __handlers)
                {
                    // Exclude rules are tested against the innermost exception from
                    // GetBaseException, while the handler still receives the error as passed in.
                    try
                    {
                        // Outside a request the handlers get a null request.
                        var request = HttpContext.Current == null ? null : HttpContext.Current.Request;

                        // mathing exclusion rule
                        if (!MatchesExcludeRules(error.GetBaseException(), currentHandler.Excludes, request))
                            currentHandler.HandleException(error, request);
                    }
                    catch (Exception handlerException)
                    {
                        Trace.WriteLine("Error while handling exception: " + handlerException.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Returns true (skip the error) when the client address matches any non-empty SourceIP, or
        /// when an exclude's TypeName and Message rules match; returns false for null error or no
        /// excludes.
        /// </summary>
        protected static bool MatchesExcludeRules(Exception error, IList<ExceptionHandlerExclude> excludes, HttpRequest request)
        {
            // cehcking input arguments
            if (error == null || excludes == null || excludes.Count == 0)
                return false;

            // do we need to to compare sourceIP?
            if (request != null && !string.IsNullOrEmpty(request.UserHostAddress))
            {
                // creating string array 
                var ipAddresses =
                    (from match in excludes
                     where match.SourceIP != null && match.SourceIP != string.Empty
                     select match.SourceIP).ToArray();

                // matching any
                if (Net.IPUtility.MatchAny(request.UserHostAddress, ipAddresses))
                    return true; // exlude was found
            }

            // walking through the excludes. If any Typename and Message are
            // skip the exception
            foreach (var match in
                from match in excludes
                where match.Message != null || match.TypeName != null
                select match)
            {
                bool typeMatched = false;
                bool messageMatched = false;
                // When an exclude sets both TypeName and Message, both must match; e.g. TypeName
                // System.TimeoutException with Message "db" and Contains skips only timeouts whose
                // message contains "db".
                bool bothRuleExist = !(string.IsNullOrEmpty(match.TypeName) || string.IsNullOrEmpty(match.Message));

                // checking TypeName
                if (!string.IsNullOrEmpty(match.TypeName) && MatchType(error.GetType(), match.TypeName))
                    typeMatched = true;

                // checking Message
                if (!string.IsNullOrEmpty(match.Message) && MatchMessage(error.Message, match.Message, match.CompareMethod))
                    messageMatched = true;

                if (bothRuleExist && typeMatched && messageMatched)
                    return true;

                // With only one of the two rules set, that one matching is enough.
                if (bothRuleExist == false && (typeMatched || messageMatched))
                    return true;
            }

            // no excludes found
            return false;
        }

        private static bool MatchType(Type sourceType, string compareToTypeName)
        {
            if (sourceType == null || string.IsNullOrEmpty(compareToTypeName))
                return false;

            // Type.GetType returns null here for names it cannot resolve, such as types outside
            // mscorlib and the calling assembly given without an assembly qualifier. Such excludes
            // never match, and derived types are not matched either.
            Type compareToType = Type.GetType(compareToTypeName, false);

            // 1. source type and compareToType are the same
            if (compareToType != null && compareToType == sourceType)
                return true;

            // no match
            return false;
        }

        private static bool MatchMessage(string sourceMessage, string compareToMessage, ExceptionHandlerExceptionMessageCompareMethod compareType)
        {
            // Exact uses ordinal string.Equals and Contains is ordinal, but the one-argument
            // StartsWith is culture-sensitive; all are case-sensitive.
            switch (compareType)
            {
                case ExceptionHandlerExceptionMessageCompareMethod.Exact:
                    if (string.Equals(sourceMessage, compareToMessage))
                        return true;
                    break;

                case ExceptionHandlerExceptionMessageCompareMethod.Contains:
                    if (sourceMessage.Contains(compareToMessage))
                        return true;
                    break;

                case ExceptionHandlerExceptionMessageCompareMethod.StartsWith:
                    if (sourceMessage.StartsWith(compareToMessage))
                        return true;
                    break;

                default:
                    // An unrecognised compare method is traced and counts as no match.
                    Trace.Write(compareType.ToString() + " is an unkown ExceptionHandlerExceptionMessageCompareMethod.", "TorviVia.Diagnostics");
                    break;
            }

            // no match
            return false;
        }
    }
}
