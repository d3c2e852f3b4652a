/*
 * Pairs a property name with a message that describes a validation error on it.
 */
namespace TorviVia.Data
{
    public interface IValidationError
    {
        string PropertyName { get; }

        string Message { get; }
    }
}
