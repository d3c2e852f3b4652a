/*
 * Declares getting and setting cookie values as strings, looked up by cookie name.
 */
namespace TorviVia.Web
{
    public interface ICookieHelper
    {
        void SetCookieValue(string name, string value);
        string GetCookieValue(string name);
    }
}
