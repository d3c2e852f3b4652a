/*
 * Declares the event handler signature that carries SearchBoxEventArgs to its subscribers.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace TorviVia.Web.Controls
{
    public delegate void SearchBoxEventHandler(object sender, SearchBoxEventArgs e);
}
