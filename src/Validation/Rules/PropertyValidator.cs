/*
 * Validation rule that applies a set of rules to one property of an entity. Validate pulls the
 * property out with the given delegate and runs each inner rule on it. IsValid and ErrorMessage
 * then report the inner rules' results, so they reflect the last Validate call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviVia.Validation.Rules
{
    public class PropertyValidator<TEntity, TProperty> : IValidationRule<TEntity>
    {
        private Func<TEntity, TProperty> _propertyExpression;
        private IList<IValidationRule<TProperty>> _innerRules;

        public PropertyValidator(Func<TEntity, TProperty> propertyExpression, IValidationRule<TProperty> inner)
        {
            _propertyExpression = propertyExpression;
            _innerRules = new List<IValidationRule<TProperty>>() { inner };
        }

        public PropertyValidator(Func<TEntity, TProperty> propertyExpression, IList<IValidationRule<TProperty>> innerRules)
        {
            _propertyExpression = propertyExpression;
            _innerRules = innerRules;
        }

        public void Validate(TEntity target)
        {
            TProperty property = _propertyExpression.Invoke(target);
            foreach(var rule in _innerRules)
            {
                rule.Validate(property);    
            }
        }

        public bool IsValid
        {
            // With no inner rules this is true, because All on an empty list returns true.
            get { return _innerRules.All(p => p.IsValid); }
        }

        public string ErrorMessage
        {
            // Only messages of failing rules are included, joined by newlines; the result is empty
            // when all rules pass.
            get { return string.Join("\n", _innerRules.Where(p => p.IsValid == false).Select(p => p.ErrorMessage).ToArray()); }
        }
    }
}
