/*
 * Passes any string that is neither null nor empty, so whitespace-only text such as " " still
 * passes.
 */
namespace TorviVia.Validation.Rules
{
    public class IsRequiredRule : ValidatorRuleBase<string>
    {
        protected override bool ValidateCore(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public override string ErrorMessage
        {
            get { return "is required"; }
        }
    }
}
