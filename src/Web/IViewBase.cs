/*
 * Base view contract that exposes whether the current request is a postback.
 */
namespace TorviVia.Web
{
    public interface IViewBase
    {
        bool IsPostBack { get; }
    }
}
