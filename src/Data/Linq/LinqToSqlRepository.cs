/*
 * Base class for repositories over a typed LINQ to SQL context, with subclasses supplying how to
 * create that context and a full set of load options. GetDataContext creates a new context, turns
 * on trace logging, applies tracking and load options, and keeps the context in a field. The
 * transaction methods and Dispose then act on that stored context, so GetDataContext must run
 * first. Only one transaction may be open at a time: BeginTransaction throws while one is open,
 * and Commit or RollBack throw when none is.
 */
using System;
using System.Data.Linq;
using TorviVia.Diagnostics;
using System.Data.Common;
using System.Data;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace TorviVia.Data.Linq
{
    public abstract class LinqToSqlRepository<TDataContext> : IDisposable
        where TDataContext : DataContext
    {
        protected abstract TDataContext CreateDataContext();

        /// <summary>
        /// Called afresh each time GetDataContext asks for full options, so every context gets its
        /// own instance.
        /// </summary>
        protected abstract DataLoadOptions CreateFullDataLoadOptions();

        private DbTransaction _currentTransaction;

        private TDataContext _dataContext = null;

        protected LinqToSqlRepository()
        {
        }

        /// <summary>
        /// Each call creates a new context and replaces the stored one, so later transaction calls
        /// and Dispose act on the context from the most recent call. When fullDataLoadOptions is
        /// false the context keeps its default load options.
        /// </summary>
        protected TDataContext GetDataContext(bool objectTracking, bool fullDataLoadOptions)
        {
            _dataContext = this.CreateDataContext();
            _dataContext.Log = new TraceTextWriter();

            if (_dataContext != null)
            {

                _dataContext.ObjectTrackingEnabled = objectTracking;

                if (fullDataLoadOptions)
                {
                    _dataContext.LoadOptions = this.CreateFullDataLoadOptions();
                }

                return _dataContext;

            }
            else
            {
                return default(TDataContext);
            }

        }

        /// <summary>
        /// Same as the overload above, except that the caller supplies the load options; passing
        /// null leaves the defaults in place.
        /// </summary>
        protected TDataContext GetDataContext(bool objectTracking, DataLoadOptions dataLoadOptions)
        {
            _dataContext = this.CreateDataContext();
            _dataContext.Log = new TraceTextWriter();

            if (_dataContext != null)
            {

                _dataContext.ObjectTrackingEnabled = objectTracking;

                if (dataLoadOptions != null)
                {
                    _dataContext.LoadOptions = dataLoadOptions;
                }

                return _dataContext;

            }
            else
            {
                return default(TDataContext);
            }

        }   

        protected void BeginTransaction()
        {
            if (_currentTransaction != null)
            {
                throw new Exception("A transaction is already open");
            }

            // The connection is opened here when needed so the transaction can begin on it;
            // assigning it to the context makes queries and SubmitChanges join it.
            if (_dataContext.Connection.State != ConnectionState.Open)
            {
                _dataContext.Connection.Open();
            }

            _currentTransaction = _dataContext.Connection.BeginTransaction();
            _dataContext.Transaction = _currentTransaction;
        }

        /// <summary>
        /// Same as BeginTransaction, but passes the given isolation level, for example
        /// ReadCommitted, to the connection.
        /// </summary>
        protected void BeginTransaction(IsolationLevel isolationLevel)
        {
            if (_currentTransaction != null)
            {
                throw new Exception("A transaction is already open");
            }

            if (_dataContext.Connection.State != ConnectionState.Open)
            {
                _dataContext.Connection.Open();
            }

            _currentTransaction = _dataContext.Connection.BeginTransaction(isolationLevel);
            _dataContext.Transaction = _currentTransaction;
        }

        protected void RollBack()
        {
            if (_currentTransaction == null)
            {
                throw new Exception("A transaction is required");
            }

            // Clearing both references afterwards lets the repository begin another transaction.
            _currentTransaction.Rollback();
            _currentTransaction = null;
            _dataContext.Transaction = null;
        }

        protected void Commit()
        {
            if (_currentTransaction == null)
            {
                throw new Exception("A transaction is required");
            }

            _currentTransaction.Commit();
            _currentTransaction = null;
            _dataContext.Transaction = null;
        }

        /// <summary>
        /// Disposes only the stored context; setting the field to null makes a repeated call do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_dataContext != null)
            {
                _dataContext.Dispose();
                _dataContext = null;
            }
        }
    }
}
