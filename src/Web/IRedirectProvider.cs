/*
 * Declares a mapping from a virtual path to a redirect target given as a string.
 */
namespace TorviVia.Web
{
    public interface IRedirectProvider
    {
        string DetermineRedirect(string virtualPath);
    }
}
