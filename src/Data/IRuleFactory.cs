/*
 * Declares a source that yields a sequence of IRule instances for callers to apply.
 */
using System.Collections.Generic;

namespace TorviVia.Data
{
    public interface IRuleFactory
    {
        IEnumerable<IRule> GetRules();
    }
}
