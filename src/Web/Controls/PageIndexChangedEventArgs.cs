using System;

namespace TorviVia.Web.Controls
{
    /// <summary>
    /// Arguments of PageIndexChangedEventHandler.
    /// </summary>
    public class PageIndexChangedEventArgs : EventArgs
    {
    }
}
