using System;
using System.Data.Linq;
using System.IO;
using System.Linq;
using TorviVia.Data;
using TorviVia.Data.Linq;
using TorviVia.Diagnostics;
using Xunit;

namespace TorviVia.Tests
{
    public class DataTests
    {
        public DataTests()
        {
            TestEnvironment.CreateExceptionsDatabase();
        }

        private static ExceptionHandlerSql.LogEntry Entry(string message)
        {
            return new ExceptionHandlerSql.LogEntry { ID = Guid.NewGuid(), Date = DateTime.Now, Message = message, Severity = 500 };
        }

        [Fact]
        public void DataContextBuilderInsertsQueriesAndDeletes()
        {
            var log = new StringWriter();
            var entry = Entry("first");
            using (var context = new DataContextBuilder("exceptions").EnableObjectTracking().EnableLogging(log).Build())
            {
                context.InsertOnSubmit(entry);
                context.InsertOnSubmit(Entry("second"));
                context.SubmitChanges();
            }

            Assert.Contains("INSERT INTO", log.ToString());

            using (var context = new DataContextBuilder("exceptions").EnableObjectTracking().Build())
            {
                Assert.Equal(2, context.Where<ExceptionHandlerSql.LogEntry>(p => p.Severity == 500).Count());
                Assert.True(context.Any<ExceptionHandlerSql.LogEntry>(p => p.Message == "second"));
                var found = context.Single<ExceptionHandlerSql.LogEntry>(p => p.ID == entry.ID);
                Assert.Equal("first", found.Message);
                Assert.Null(context.SingleOrDefault<ExceptionHandlerSql.LogEntry>(p => p.Message == "none"));
                Assert.Throws<InvalidOperationException>(() => context.Single<ExceptionHandlerSql.LogEntry>(p => p.Severity == 500));

                context.DeleteOnSubmit(found);
                context.SubmitChanges();
                Assert.False(context.Any<ExceptionHandlerSql.LogEntry>(p => p.ID == entry.ID));
            }
        }

        [Fact]
        public void TransactionRollbackLeavesNoRowAndCommitKeepsIt()
        {
            using (var context = new DataContextBuilder("exceptions").EnableObjectTracking().BeginTransaction())
            {
                context.InsertOnSubmit(Entry("rolled back"));
                context.SubmitChanges();
                context.Rollback();
            }

            using (var context = new DataContextBuilder("exceptions").EnableObjectTracking().BeginTransaction())
            {
                context.InsertOnSubmit(Entry("committed"));
                context.SubmitChanges();
                context.Commit();
            }

            using (var context = new DataContextBuilder("exceptions").Build())
            {
                Assert.Equal(new[] { "committed" }, context.Select<ExceptionHandlerSql.LogEntry>().Select(p => p.Message).ToArray());
            }
        }
    
        private class Repository : LinqToSqlRepository<DataContext>
        {
            protected override DataContext CreateDataContext()
            {
                return new DataContext(ConfigurationHelper.GetConnectionString("exceptions"));
            }

            protected override DataLoadOptions CreateFullDataLoadOptions()
            {
                return new DataLoadOptions();
            }

            public int InsertThenRollBack()
            {
                var context = GetDataContext(true, false);
                BeginTransaction();
                Assert.Equal("A transaction is already open", Assert.Throws<Exception>(() => BeginTransaction()).Message);
                context.GetTable<ExceptionHandlerSql.LogEntry>().InsertOnSubmit(Entry("rolled back"));
                context.SubmitChanges();
                RollBack();
                Assert.Equal("A transaction is required", Assert.Throws<Exception>(() => RollBack()).Message);
                Assert.Equal("A transaction is required", Assert.Throws<Exception>(() => Commit()).Message);
                return GetDataContext(false, false).GetTable<ExceptionHandlerSql.LogEntry>().Count();
            }
        }

        [Fact]
        public void RepositoryTransactionRulesAndRollBack()
        {
            using (var repository = new Repository())
            {
                Assert.Equal(0, repository.InsertThenRollBack());
            }
        }
    }
}
