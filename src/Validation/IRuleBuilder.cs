/*
 * Declares a builder that returns the list of validation rules for a class type.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace TorviVia.Validation
{
    public interface IRuleBuilder<TClass> where TClass : class
    {
        IList<IValidationRule<TClass>> GetRules();
    }
}
