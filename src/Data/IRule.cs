/*
 * Declares a rule that checks an arbitrary object and exposes a message string.
 */
namespace TorviVia.Data
{
    public interface IRule
    {
        bool Validate(object target);

        string Message { get; }
    }
}
