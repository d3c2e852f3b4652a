namespace TorviVia.Validation.Rules
{
    /// <summary>
    /// Keeps the result of ValidateCore for IsValid.
    /// </summary>
    public abstract class ValidatorRuleBase<T> : IValidationRule<T>
    {
        public void Validate(T target)
        {
            IsValid = ValidateCore(target);
        }

        protected abstract bool ValidateCore(T value);

        public bool IsValid { get; private set; }

        public abstract string ErrorMessage { get; }
    }
}
