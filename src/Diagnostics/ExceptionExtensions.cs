/*
 * Builds text reports from exceptions and attaches diagnostic values to Exception.Data under keys
 * qualified by the caller. The report walks InnerException recursively and writes the innermost
 * exception first. Each exception appears as its bracketed type name and message, then its stack
 * trace, then any Data entries. Both AddData overloads use a stack frame to find the calling
 * method. They store a value as is when it implements ISerializable, and otherwise store its
 * ToString text.
 */
using System;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Text;
using System.Runtime.Serialization;

namespace TorviVia.Diagnostics
{
    public static class ExceptionExtensions
    {
        public static string ToString(this Exception exception, string lineSeparator)
        {
            var sb = new StringBuilder();
            ToString(exception, sb, lineSeparator);
            return sb.ToString();
        }

        public static void ToString(this Exception exception, StringBuilder sb, string lineSeparator)
        {
            // The recursion writes the inner chain before this exception, so if A wraps B and B
            // wraps C, the text reads C, then B, then A.
            if (exception.InnerException != null)
            {
                sb.Append(ToString(exception.InnerException, lineSeparator));
                sb.Append(lineSeparator);
            }

            sb.Append("[");
            sb.Append(exception.GetType().FullName);
            sb.Append(": ");
            sb.Append(exception.Message);
            sb.Append("]");
            sb.Append(lineSeparator);
            sb.Append(exception.StackTrace);
            sb.Append(lineSeparator);

            // Data entries follow after an extra separator, each indented four spaces and written
            // as "key = value".
            if (exception.Data != null && exception.Data.Count > 0)
            {
                sb.Append(lineSeparator);

                foreach (System.Collections.DictionaryEntry entry in exception.Data)
                {
                    // A null value is rendered as empty text.
                    sb.Append("    " + entry.Key + " = " + entry.Value);
                    sb.Append(lineSeparator);
                }
            }
        }

        public static void AddData<T>(this Exception exception, Expression<Func<T>> propertySelector)
        {
            // The key defaults to the expression's text; a plain member access such as () =>
            // order.Id narrows it to the member name "Id".
            var key = propertySelector.Body.ToString();

            if (propertySelector.Body is MemberExpression)
            {
                var body = propertySelector.Body as MemberExpression;
                key = body != null ? body.Member.Name : string.Empty;
            }

            // compiling the lambda expression
            var getValue = propertySelector.Compile();

            // invoking the lambda expression
            var value = getValue.Invoke();

            // build namespace.class.method for uniqueness
            var trace = new StackTrace();
            // Frame 1 is the method that called AddData, so the full key is
            // DeclaringType.FullName.Method.key; Data.Add throws on a duplicate key, so adding the
            // same name twice from one method fails.
            var frame = trace.GetFrame(1);
            var ns = frame.GetMethod().DeclaringType.FullName;
            var methodName = frame.GetMethod().Name;

            // checking ISerializable support
            if (value is ISerializable)
                exception.Data.Add(ns + "." + methodName + "." + key, value);
            else
                exception.Data.Add(ns + "." + methodName + "." + key, value == null ? null : value.ToString());
        }

        /// <summary>
        /// Stores the value under the caller-qualified key; null stays null, and any value that
        /// does not implement ISerializable is stored as its string form.
        /// </summary>
        public static void AddData(this Exception exception, string name, object value)
        {
            // build namespace.class.method for uniqueness
            var trace = new StackTrace();
            var frame = trace.GetFrame(1);
            var ns = frame.GetMethod().DeclaringType.FullName;
            var methodName = frame.GetMethod().Name;

            // checking ISerializable support
            if (value != null && !(value is ISerializable))
                value = value.ToString();

            exception.Data.Add(ns + "." + methodName + "." + name, value);
        }
    }
}
