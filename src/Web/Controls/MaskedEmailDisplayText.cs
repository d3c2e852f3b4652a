/*
 * Renders an e-mail address through an inline script that writes the local part and the domain in
 * separate document.write calls. This keeps the full address from appearing as one literal in the
 * markup. When Email is empty or has no @, only the base output is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;

namespace TorviVia.Web.Controls
{
    public class MaskedEmailDisplayText : Control
    {
        #region Properties

        private string _email;
        public string Email
        {

            get { return _email; }
            set { _email = value; }
        }

        #endregion

        #region Methods

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);

            if (!string.IsNullOrEmpty(Email) && Email.Contains("@"))
            {
                int pos = Email.IndexOf('@');
                string user = Email.Substring(0, pos);
                string domain = Email.Remove(0, pos);

                writer.Write("<script language=\"Javascript\">");

                // Both parts are encoded so that quotes in the address stay inside the
                // single-quoted script literals.
                writer.Write(string.Format("domain = '{0}';", HttpUtility.JavaScriptStringEncode(domain)));
                writer.Write(string.Format("document.write('{0}');", HttpUtility.JavaScriptStringEncode(user)));
                writer.Write("document.write(domain);");

                writer.Write("</script>");
            }
        }
   
        #endregion

    }
}
