/*
 * Serves an HTML page that lists exception log entries stored in a SQL database, and shows one
 * entry in full when the query string names its ID. ProcessRequest writes the styles and page
 * headings, then takes one of two branches. Without an ID it renders a page of recent entries and
 * then a table of daily counts for the last month; with an ID it renders the details of that one
 * entry. Each branch opens its own context through DataContextBuilder, using a connection name
 * read from configuration. Tags are opened and closed across nested helper calls, so every
 * RenderEndTag must match the tag opened before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using TorviVia.Data;
using TorviVia.Text;
using TorviVia.Web;
using TorviVia.Web.Controls;

namespace TorviVia.Diagnostics
{
	public class ExceptionHandlerSqlViewer : IHttpHandler
	{
	    /// <summary>
	    /// The handler keeps no per-request fields, so one instance may serve many requests.
	    /// </summary>
	    public bool IsReusable 
	    {
		    get { return true; }
	    }

	    /// <summary>
	    /// Reads the configuration section on every access; a missing section, a disabled handler
	    /// and a missing Sql element all end in the same exception.
	    /// </summary>
	    private string ConnectionName
	    {
	        get
	        {
	            ExceptionHandlerConfiguration config
	                = ConfigurationSectionHandler<ExceptionHandlerConfiguration>
                       .GetConfiguration("torviVia/exceptionHandlerConfiguration");

                if (config != null)
                {
                    if (config.Enabled)
                    {
                        if (config.Sql != null)
                        {
                            return config.Sql.ConnectionName;
                        }
                    }
                }

	            throw new Exception("Sql Exception logging is not enabled");
	        }
	    }

	    public void ProcessRequest(HttpContext context)
		{
		    HtmlTextWriter writer = new HtmlTextWriter(context.Response.Output);

		    BeginRender(writer);

            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);

            // A details parameter holding a GUID switches to the single-entry view; when it is
            // absent the value stays Guid.Empty and the list view is shown.
            Guid details = context.Request.GetParameter(
                "details", false, Guid.Empty);

            if (details == Guid.Empty)
            {
                // Page size and offset for the list view, with 50 and 0 passed as their defaults.
                int rows = context.Request.GetParameter(
                    "rows", false, 50);

                int startingRow = context.Request.GetParameter(
                    "startat", false, 0);

                using (IDataContext dataContext = new DataContextBuilder(ConnectionName).Build())
                {
                    // Sorted newest first, so Skip and Take select a page counting back from the
                    // latest entry: startat 50 with rows 50 gives entries 51 to 100.
                    IQueryable<ExceptionHandlerSql.LogEntry> entries =
                        from   p in dataContext.Select<ExceptionHandlerSql.LogEntry>()
                        orderby p.Date descending
                        select p;

                    //
                    //  Entries
                    //
                    IQueryable<ExceptionHandlerSql.LogEntry> rowsToRender
                        = entries.Skip(startingRow).Take(rows);

                    RenderRows(writer, rows, startingRow, rowsToRender);
                    
                    // Closes the outer table; the last-month counts go into a second table, which
                    // the closing tag after the if ends.
                    writer.RenderEndTag();


                    //
                    //  Last month, these are rendered as a sub table
                    //

                    writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                    writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
                    writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                    writer.RenderBeginTag(HtmlTextWriterTag.Table);

                    // Colspan and class are added after the row opens, so they land on the header
                    // cell that RenderHead writes, giving a dark heading across eight columns.
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "8");
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "alt");
                    RenderHead(writer, "Last month exceptions");
                    writer.RenderEndTag();

                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "subhead");
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                    RenderHead(writer, "Date");
                    RenderHead(writer, "#Entries");
                    RenderHead(writer, "");
                    RenderHead(writer, "% of Total");

                    writer.RenderEndTag();

                    // Takes entries newer than one month before now and groups them by calendar
                    // day, so each row counts one day's exceptions.
                    IQueryable<ExceptionHandlerSql.LogEntry> lastMonthEntries =
                        dataContext.Select<ExceptionHandlerSql.LogEntry>().Where(p => p.Date > DateTime.Now.AddMonths(-1));
                    var result =
                        from p in lastMonthEntries
                        group p by p.Date.Date into q
                        select new { Key = q.Key, Count = q.Count() };

                    // The count is cast to int? so that an empty group set yields null, which
                    // becomes 0; with no rows the loop never runs, so a maxCount of 0 is never
                    // divided by.
                    int maxCount = result.Max(p => (int?)p.Count) ?? 0;

                    bool alt = false;
                    foreach (var r in result.OrderByDescending(p => p.Key))
                    {
                        if (alt)
                        {
                            writer.AddAttribute(HtmlTextWriterAttribute.Class, "alt");
                        }

                        writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                        RenderColumn(writer, r.Key.ToShortDateString());
                        RenderColumn(writer, r.Count.ToString());

                        //
                        // Graph
                        //
                        string image = string.Format("<div style=\"width: 400px\">" + 
                            "<span style=\"margin: 2px; width: {0}%; background: gray; border: 1px solid transparent;%\"></span>" +
                            "</div>", r.Count * 100 / maxCount);

                        RenderColumnNoEncode(writer, image);

                        // The day's share of all last-month entries, computed in float and shown
                        // without decimals: 3 of 20 gives 15%. The total count is queried again
                        // for each row.
                        RenderColumn(writer, string.Format("{0:0}%", r.Count * 100.0f / lastMonthEntries.Count()));

                        writer.RenderEndTag();

                        alt = !alt;
                    }
                }
            }
            else
            {
                // Same heading pattern as the list view, with colspan and class falling on the
                // header cell.
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "8");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "alt");
                RenderHead(writer, "Exception details");
                writer.RenderEndTag();

                RenderDetails(new TableWriter(writer), details);
            }

		    // Closes whichever table is still open: the last-month table in the list branch, or
		    // the outer table in the details branch.
		    writer.RenderEndTag();

		    // Writes the footer and closes the body that BeginRender opened.
		    EndRender(writer);
		}

        /// <summary>
        /// Writes two-cell rows of label and value and alternates the "alt" class on every row it
        /// writes. The value is written as given, so callers must encode it first.
        /// </summary>
        private class TableWriter
        {
            private HtmlTextWriter _writer;
            private bool _alt;
            
            public TableWriter(HtmlTextWriter writer)
            {
                _writer = writer;
            }

            public void RenderRow(string label, string value)
            {
                RenderRow(label, value, null);
            }

            public void RenderRow(string label, string value, string labelClass)
            {
                if (_alt)
                {
                    _writer.AddAttribute(HtmlTextWriterAttribute.Class, "alt");
                }
                _writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                _writer.AddAttribute(HtmlTextWriterAttribute.Class, "label");
                _writer.RenderBeginTag(HtmlTextWriterTag.Td);
                _writer.Write(label);
                _writer.RenderEndTag();

                // The optional class goes on the value cell, not the label cell; "err" shows the
                // message in red.
                if (labelClass != null)
                {
                    _writer.AddAttribute(HtmlTextWriterAttribute.Class, labelClass);
                }

                _writer.RenderBeginTag(HtmlTextWriterTag.Td);
                _writer.Write(value);
                _writer.RenderEndTag();
                _writer.RenderEndTag();

                _alt = !_alt;
            }
        }

	    private void RenderDetails(TableWriter writer, Guid details)
	    {
	        using (IDataContext dataContext = new DataContextBuilder(ConnectionName).Build())
	        {
                // Single throws if no entry has this ID, so an unknown details value ends the
                // request with an exception.
                ExceptionHandlerSql.LogEntry exception = 
                    dataContext.Single<ExceptionHandlerSql.LogEntry>(p => p.ID == details);

                // ID and Date are passed unencoded, while the text fields are HTML encoded before
                // reaching RenderRow.
                writer.RenderRow("ID", exception.ID.ToString());

	            writer.RenderRow("Date", exception.Date.ToString());

	            writer.RenderRow("Message", HttpUtility.HtmlEncode(exception.Message), "err");

                writer.RenderRow("Application", HttpUtility.HtmlEncode(exception.Application));

	            writer.RenderRow("Url", HttpUtility.HtmlEncode(exception.Url));

                writer.RenderRow("QueryString", HttpUtility.HtmlEncode(exception.QueryString));
            

                writer.RenderRow("HostHeader", HttpUtility.HtmlEncode(exception.HostHeader));

                writer.RenderRow("Module", HttpUtility.HtmlEncode(exception.Module));

                writer.RenderRow("RemoteID", HttpUtility.HtmlEncode(exception.RemoteIP));

	            writer.RenderRow("Severity", HttpUtility.HtmlEncode(exception.Severity.ToString()));

                // The stack trace is encoded first and only then has its newlines turned into BR
                // tags, so those tags render while the trace text itself stays encoded.
                writer.RenderRow(
                    "StackTrace", HttpUtility.HtmlEncode(exception.StackTrace).Replace("\n", "<BR/>"));
            }
	    }

        /// <summary>
        /// Writes the paging links, a heading and column titles, then one striped row per entry;
        /// the query passed in runs when it is enumerated here.
        /// </summary>
        private void RenderRows(HtmlTextWriter writer, 
            int numberOfRows, int startAt, IEnumerable<ExceptionHandlerSql.LogEntry> logEntries)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Href, "?startAt=0");
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.Write("most recent");
            writer.RenderEndTag();

            writer.Write(" ");

            // The next link moves the offset on by one page and keeps the page size: startAt 0
            // with 50 rows links to startAt=50&rows=50. The most recent link carries no rows
            // value.
            writer.AddAttribute(HtmlTextWriterAttribute.Href, "?startAt=" + (startAt + numberOfRows) + "&rows=" + numberOfRows);
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.Write("show next ");
            writer.Write(numberOfRows);
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "8");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "alt");
            RenderHead(writer, "Most recent exceptions");
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "subhead");
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            RenderHead(writer, "Date/Time");
            RenderHead(writer, "Application");
            RenderHead(writer, "Url");
            RenderHead(writer, "Message");
            RenderHead(writer, "RemoteIP");
            RenderHead(writer, "&nbsp;");

            writer.RenderEndTag();

            bool alt = false;
            foreach (ExceptionHandlerSql.LogEntry entry in logEntries)
            {
                if (alt)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "alt");
                }

                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                RenderColumn(writer, entry.Date.ToShortDateString() + " " + entry.Date.ToLongTimeString());
                RenderColumn(writer, entry.Application);
                // Url and Message are passed through Limit with 50 and 75 before RenderColumn
                // encodes them.
                RenderColumn(writer, entry.Url.Limit(50));
                RenderColumn(writer, entry.Message.Limit(75));
                RenderColumn(writer, entry.RemoteIP);

                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                // Each row links back to this handler's details view for its own entry ID.
                writer.AddAttribute(HtmlTextWriterAttribute.Href, "?details=" + entry.ID.ToString());
                writer.RenderBeginTag(HtmlTextWriterTag.A);
                writer.Write("View Details");
                writer.RenderEndTag();
                writer.RenderEndTag();

                writer.RenderEndTag();

                alt = !alt;
            }
        }

        /// <summary>
        /// The value is written without encoding, which lets callers pass markup such as &amp;nbsp;
        /// as a heading.
        /// </summary>
        private void RenderHead(HtmlTextWriter writer, string value)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Th);
            writer.Write(value);
            writer.RenderEndTag();
        }

        private void RenderColumn(HtmlTextWriter writer, string value)
        {
            // Nowrap keeps each cell on one line; unlike RenderColumnNoEncode, this method
            // HTML-encodes the value.
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "true");
             
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(HttpUtility.HtmlEncode(value));
            writer.RenderEndTag();
        }

        private void RenderColumnNoEncode(HtmlTextWriter writer, string value)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "true");

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(value);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes a style block, opens the body that EndRender later closes, and writes the page
        /// headings.
        /// </summary>
        private void BeginRender(HtmlTextWriter writer)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Style);
            writer.Write(@"
TABLE TR TD { vertical-align: top; }
b { color:white }
body { background-color:white; color:black;font: 10pt verdana, arial; }
table { clear:left; font: 10pt verdana, arial; cellspacing:0; cellpadding:0; margin-bottom:25}
tr.subhead { background-color:#cccccc;}
th { padding:0,3,0,3; text-align: left; }
th.alt { background-color:black; color:white; padding:3,3,2,3; }
td { color: black; padding:0,3,3,3; text-align: left }
td.err { color: red; }
td.label { font-weight: bold; }
tr.alt { background-color:#eeeeee }
h1 { font: 24pt verdana, arial; margin:0,0,0,0}
h2 { font: 18pt verdana, arial; margin:0,0,0,0}
h3 { font: 12pt verdana, arial; margin:0,0,0,0}
th a { color:darkblue; font: 8pt verdana, arial; }
a { color:darkblue;text-decoration:none }
a:hover { color:darkblue;text-decoration:underline; }
div.outer { width:90%; margin:15,15,15,15}
table.viewmenu td { background-color:#006699; color:white; padding:0,5,0,5; }
table.viewmenu td.end { padding:0,0,0,0; }
table.viewmenu a {color:white; font: 8pt verdana, arial; }
table.viewmenu a:hover {color:white; font: 8pt verdana, arial; }
a.tinylink {color:darkblue; background-color:black; font: 8pt verdana, arial;text-decoration:underline;}
a.link {color:darkblue; text-decoration:underline;}
div.buffer {padding-top:7; padding-bottom:17;}
.small { font: 8pt verdana, arial }
table td { padding-right:20 }
table td.nopad { padding-right:5 }
");
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Body);

            writer.RenderBeginTag(HtmlTextWriterTag.H1);
            writer.Write("Exception Log");
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.H2);
            writer.Write("Messages were written to the database log");
            writer.RenderEndTag();


            writer.WriteBreak();
        }

        /// <summary>
        /// Writes a rule and the version text of the executing assembly, then closes the body that
        /// BeginRender opened.
        /// </summary>
        private void EndRender(HtmlTextWriter writer)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Hr);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "small");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            string versionText = VersionLabelText.GetDisplayText(
                Assembly.GetExecutingAssembly(), VersionInformation.AssemblyVersion);
            writer.Write(versionText);
            writer.RenderEndTag();

            writer.RenderEndTag();
        }
	}
}
