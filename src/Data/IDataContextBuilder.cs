/*
 * Declares a fluent builder. Its configuration methods return the builder so calls can be chained,
 * and it ends in Build for an IDataContext or BeginTransaction for a transactional one.
 */
using System;
using System.IO;
using System.Linq.Expressions;

namespace TorviVia.Data
{
    public interface IDataContextBuilder
    {
        IDataContextBuilder LoadWith<T>(Expression<Func<T, object>> expression);

        IDataContextBuilder AssociateWith<T>(Expression<Func<T, object>> expression);

        IDataContext Build();

        ITransactionalDataContext BeginTransaction();

        IDataContextBuilder EnableLogging();

        IDataContextBuilder EnableLogging(TextWriter writer);
    }
}
