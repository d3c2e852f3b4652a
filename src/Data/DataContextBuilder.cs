/*
 * Builds LINQ to SQL contexts from settings gathered through chained calls, and wraps each one so
 * callers work through IDataContext or ITransactionalDataContext rather than DataContext itself. A
 * builder reads its connection string once, when it is constructed. The Enable and load-option
 * methods only record settings and return the same builder. Each Build call then creates a fresh
 * DataContext from whatever has been recorded so far. The nested wrapper forwards queries and
 * change tracking to that context, can open one transaction on its connection for Commit or
 * Rollback to end, and on Dispose closes the connection and disposes the context.
 */
using System;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using TorviVia.Diagnostics;

namespace TorviVia.Data
{
    public class DataContextBuilder : IDataContextBuilderWithObjectTracking
    {
        /// <summary>
        /// Stays null until LoadWith or AssociateWith is first called, so contexts built without
        /// either keep the default load behaviour; later calls add to this one shared instance.
        /// </summary>
        private DataLoadOptions _options;
        private string _connectionString;
        /// <summary>
        /// False by default, which gives read-only contexts; LINQ to SQL refuses SubmitChanges on a
        /// context built with tracking off.
        /// </summary>
        private bool _enableObjectTracking = false;
        /// <summary>
        /// Null means built contexts write no SQL log.
        /// </summary>
        private TextWriter _log = null;

        public DataContextBuilder()
        {
            _connectionString = ConfigurationHelper.GetConnectionString();
        }

        public DataContextBuilder(string connectionName)
        {
            _connectionString = ConfigurationHelper.GetConnectionString(connectionName);
        }

        public IDataContext Build()
        {
            // Every setting is applied in the initializer, before any query can run on the new
            // context, because LINQ to SQL rejects LoadOptions changes once querying has begun.
            return new DataContextWrapper(new DataContext(_connectionString)
            {
                ObjectTrackingEnabled = _enableObjectTracking,
                LoadOptions = _options,
                Log = _log
            });
        }

        public IDataContextBuilder EnableObjectTracking()
        {
            _enableObjectTracking = true;
            return this;
        }

        public IDataContextBuilder EnableObjectTracking(bool enable)
        {
            _enableObjectTracking = enable;
            return this;
        }

        public IDataContextBuilder EnableLogging()
        {
            _log = new TraceTextWriter();
            return this;
        }

        public IDataContextBuilder EnableLogging(TextWriter writer)
        {
            _log = writer; 
            return this;
        }

        /// <summary>
        /// The expression names a related member of T to fetch in the same query as T itself,
        /// rather than on first access.
        /// </summary>
        public IDataContextBuilder LoadWith<T>(Expression<Func<T, object>> expression)
        {
            if (_options == null)
            {
                _options = new DataLoadOptions();
            }

            _options.LoadWith(expression);
            return this;
        }

        /// <summary>
        /// The expression filters or orders the related rows that are loaded for a member of T.
        /// </summary>
        public IDataContextBuilder AssociateWith<T>(Expression<Func<T, object>> expression)
        {
            if (_options == null)
            {
                _options = new DataLoadOptions();
            }

            _options.AssociateWith(expression);
            return this;
        }

        /// <summary>
        /// Builds a new context and opens a transaction on it; the caller owns the returned wrapper
        /// and must dispose it to close the connection.
        /// </summary>
        public ITransactionalDataContext BeginTransaction()
        {
            return Build().BeginTransaction();
        }

        private class DataContextWrapper : ITransactionalDataContext
        {
            private DataContext _context;
            private System.Data.Common.DbTransaction _currentTransaction;

            public DataContextWrapper(DataContext context)
            {
                _context = context;
            }

            /// <summary>
            /// Every query and change method below goes through this table, so the tracking,
            /// load-option and log settings chosen on the builder apply to all of them.
            /// </summary>
            public Table<T> Select<T>() where T : class
            {
                return _context.GetTable<T>();
            }

            public IQueryable<T> Where<T>(Expression<Func<T, bool>> expression) where T : class
            {
                return this.Select<T>().Where(expression);
            }

            public bool Any<T>(Expression<Func<T, bool>> expression) where T : class
            {
                return this.Select<T>().Any(expression);
            }

            /// <summary>
            /// Single throws when no row matches or several do; SingleOrDefault returns null for no
            /// match but still throws for several.
            /// </summary>
            public T Single<T>(Expression<Func<T, bool>> expression) where T : class
            {
                return this.Select<T>().Single(expression);
            }

            public T SingleOrDefault<T>(Expression<Func<T, bool>> expression) where T : class
            {
                return this.Select<T>().SingleOrDefault(expression);
            }

            /// <summary>
            /// Only queues the insert; nothing reaches the database until SubmitChanges runs.
            /// </summary>
            public void InsertOnSubmit<T>(T item) where T : class
            {
                this.Select<T>().InsertOnSubmit(item);
            }

            public ITransactionalDataContext BeginTransaction()
            {
                // The connection is opened only when it is not already open, so an open connection
                // is reused as it is.
                if (_context.Connection.State != System.Data.ConnectionState.Open)
                {
                    _context.Connection.Open();
                }

                _currentTransaction = _context.Connection.BeginTransaction();
                // Assigning the transaction to the context makes later queries and SubmitChanges
                // run inside it.
                _context.Transaction = _currentTransaction;

                return this;
            }

            public void Rollback()
            {
                _currentTransaction.Rollback();
                // Both references are cleared so that a later BeginTransaction can start a new
                // transaction on the same open connection.
                _currentTransaction = null;
                _context.Transaction = null;
            }

            public void Commit()
            {
                _currentTransaction.Commit();
                _currentTransaction = null;
                _context.Transaction = null;
            }

            public void SubmitChanges()
            {
                _context.SubmitChanges();
            }

            public void DeleteOnSubmit<T>(T item) where T : class
            {
                this.Select<T>().DeleteOnSubmit(item);
            }

            public void Dispose()
            {
                if (_context != null)
                {
                    // Closes and disposes the connection only when it is not already closed, then
                    // disposes the context; setting the field to null makes a second Dispose do
                    // nothing.
                    if (_context.Connection.State != System.Data.ConnectionState.Closed)
                    {
                        _context.Connection.Close();
                        _context.Connection.Dispose();
                    }
                    _context.Dispose();
                    _context = null;
                }
            }
        }
    }
}
