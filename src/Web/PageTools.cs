using System.Web.UI;
using System.Web.UI.WebControls;

namespace TorviVia.Web
{
    public static class PageTools
    {
        /// <summary>
        /// Pressing Enter in the text box clicks the button.
        /// </summary>
        public static void TieButton(Page page, WebControl textBox, Control button)
        {
            textBox.Attributes.Add("onkeydown",
                "if ((event.which || event.keyCode) == 13) { document.getElementById('" + button.ClientID + "').click(); return false; }");
        }
    }
}
