/*
 * Declares a rule with a method to validate a target and properties for the result and its error
 * message.
 */
namespace TorviVia.Validation
{
    public interface IValidationRule<TType>
    {
        void Validate(TType target);

        bool IsValid { get; }

        string ErrorMessage { get; }
    }
}
