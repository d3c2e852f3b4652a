/*
 * Declares delegates for repeater item events and for returning a string, a template name, for
 * each data item.
 */
using System.Web;
using System.Web.UI;
using TorviVia.Web;

namespace TorviVia.Web.Controls
{
    public delegate void ObjectRepeaterItemEventHandler(object sender, ObjectRepeaterItemEventArgs e);

    public delegate string ObjectRepeaterDetermineTemplateDelegate(object sender, object dataItem);
}
