using System;

namespace TorviVia.Web.Controls
{
    /// <summary>
    /// Arguments of ObjectRepeaterItemEventHandler.
    /// </summary>
    public class ObjectRepeaterItemEventArgs : EventArgs
    {
    }
}
