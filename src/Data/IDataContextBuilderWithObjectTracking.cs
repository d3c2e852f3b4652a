/*
 * Extends the builder contract with an object-tracking switch, offered with and without an
 * explicit flag.
 */
namespace TorviVia.Data
{
    public interface IDataContextBuilderWithObjectTracking : IDataContextBuilder
    {
        IDataContextBuilder EnableObjectTracking();

        IDataContextBuilder EnableObjectTracking(bool enable);
    }
}
