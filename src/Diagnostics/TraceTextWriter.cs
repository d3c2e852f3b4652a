/*
 * Lets code that writes to a TextWriter send its text to the Trace listeners, one Trace call per
 * Write or WriteLine, with nothing buffered.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TorviVia.Diagnostics
{
    /// <summary>
    /// TextWriter that passes what is written on to System.Diagnostics.Trace.
    /// </summary>
    public class TraceTextWriter : TextWriter
    {
        public override Encoding Encoding
        {
            // The encoding is only reported: Trace receives strings, so nothing is encoded here.
            get { return Encoding.UTF8; }
        }

        public override void Write(char value)
        {
            Trace.Write(value.ToString());
        }

        public override void Write(string value)
        {
            Trace.Write(value);
        }

        public override void WriteLine(string value)
        {
            Trace.WriteLine(value);
        }
    }
}
