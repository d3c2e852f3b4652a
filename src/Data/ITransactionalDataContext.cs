/*
 * Extends the data context contract with Commit and Rollback for use inside a transaction.
 */
namespace TorviVia.Data
{
    public interface ITransactionalDataContext : IDataContext
    {
        void Rollback();

        void Commit();
    }
}
