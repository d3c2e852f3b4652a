/*
 * Declares a resolver that produces a service instance from zero, one or two typed arguments.
 */
namespace TorviVia
{
    public interface ICanResolveDependencies
    {
        TService Resolve<TService>();

        TService Resolve<TService, TArg>(TArg arg);

        TService Resolve<TService, TArg1, TArg2>(TArg1 arg1, TArg2 arg2);
    }
}
