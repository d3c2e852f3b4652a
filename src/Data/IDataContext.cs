/*
 * Declares a disposable data-access contract over LINQ to SQL Table<T> and expression predicates.
 * Its methods, named after LINQ to SQL DataContext operations, cover querying, inserting,
 * deleting, submitting changes and opening a transactional context.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Linq;

namespace TorviVia.Data
{
    public interface IDataContext : IDisposable
    {
        Table<T> Select<T>() where T : class;

        IQueryable<T> Where<T>(Expression<Func<T, bool>> expression) where T : class;

        bool Any<T>(Expression<Func<T, bool>> expression) where T : class;

        T Single<T>(Expression<Func<T, bool>> expression) where T : class;

        T SingleOrDefault<T>(Expression<Func<T, bool>> expression) where T : class;

        void InsertOnSubmit<T>(T item) where T : class;

        void DeleteOnSubmit<T>(T item) where T : class;

        void SubmitChanges();

        ITransactionalDataContext BeginTransaction();
    }
}
