/*
 * Declares the event handler signature that carries PageIndexChangedEventArgs to its subscribers.
 */
namespace TorviVia.Web.Controls
{
    public delegate void PageIndexChangedEventHandler(object sender, PageIndexChangedEventArgs e);
}
