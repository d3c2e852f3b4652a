/*
 * Declares a lookup that returns a view of the requested type for a controller name.
 */
namespace TorviVia.Web
{
    public interface IViewLocator
    {
        TView Locate<TView>(string controllername) where TView : IViewBase;
    }
}
