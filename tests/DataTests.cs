/*
 * Integration tests of the data layer against the exceptions database. The constructor calls
 * TestEnvironment.CreateExceptionsDatabase, and xunit builds a new instance for each test, so
 * every test starts from that setup. DataContextBuilder is configured fluently with tracking,
 * logging, load options or a transaction, and is then built or opened. Tests insert, query, delete
 * and roll back LogEntry rows through it. Repository exercises LinqToSqlRepository's transaction
 * guards from inside the class. Customer and Order map two tables created by hand for a
 * one-to-many load test.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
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
            // A fresh Guid and severity 500; the queries below rely on both.
            return new ExceptionHandlerSql.LogEntry { ID = Guid.NewGuid(), Date = DateTime.Now, Message = message, Severity = 500 };
        }

        [Fact]
        public void DataContextBuilderInsertsQueriesAndDeletes()
        {
            var log = new StringWriter();
            var entry = Entry("first");
            // Object tracking must be enabled for SubmitChanges to write inserts; the log writer
            // captures the generated SQL.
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
                // Both rows have severity 500, so Single throws on more than one match.
                Assert.Throws<InvalidOperationException>(() => context.Single<ExceptionHandlerSql.LogEntry>(p => p.Severity == 500));

                // Deletion goes through the same tracked context that loaded the row.
                context.DeleteOnSubmit(found);
                context.SubmitChanges();
                Assert.False(context.Any<ExceptionHandlerSql.LogEntry>(p => p.ID == entry.ID));
            }
        }

        [Fact]
        public void TransactionRollbackLeavesNoRowAndCommitKeepsIt()
        {
            // BeginTransaction returns a context already inside a transaction; rolling back
            // discards its submitted insert.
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
                // Only the row from the committed transaction remains.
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
                // A second BeginTransaction while one is open throws with this message.
                Assert.Equal("A transaction is already open", Assert.Throws<Exception>(() => BeginTransaction()).Message);
                context.GetTable<ExceptionHandlerSql.LogEntry>().InsertOnSubmit(Entry("rolled back"));
                context.SubmitChanges();
                RollBack();
                // After RollBack no transaction remains, so both RollBack and Commit throw.
                Assert.Equal("A transaction is required", Assert.Throws<Exception>(() => RollBack()).Message);
                Assert.Equal("A transaction is required", Assert.Throws<Exception>(() => Commit()).Message);
                // A fresh context counts the rows; zero shows that the rollback undid the insert.
                return GetDataContext(false, false).GetTable<ExceptionHandlerSql.LogEntry>().Count();
            }
        }

        [Table]
        public class Customer
        {
            /// <summary>
            /// Field named by the association's Storage; LINQ to SQL fills it directly.
            /// </summary>
            private EntitySet<Order> _orders = new EntitySet<Order>();
            [Column(IsPrimaryKey = true)] public int Id { get; set; }
            [Association(Storage = "_orders", OtherKey = "CustomerId")] public EntitySet<Order> Orders { get { return _orders; } }
        }

        [Table]
        public class Order
        {
            [Column(IsPrimaryKey = true)] public int Id { get; set; }
            [Column] public int CustomerId { get; set; }
            [Column] public decimal Total { get; set; }
        }

        [Fact]
        public void LoadWithOfOneToManyGivesEachParentItsMatchingChildren()
        {
            // Customer 1 has orders 1, 2 and 3 (totals 5, 0.5 and 7), customer 2 has only order 4
            // (0.2), and customer 3 has order 5 (2).
            new DataContext(ConfigurationHelper.GetConnectionString("exceptions")).ExecuteCommand(
                "CREATE TABLE [Customer] (Id INT PRIMARY KEY); CREATE TABLE [Order] (Id INT PRIMARY KEY, CustomerId INT, Total NUMERIC); " +
                "INSERT INTO [Customer] VALUES (1), (2), (3); INSERT INTO [Order] VALUES (1, 1, 5), (2, 1, 0.5), (3, 1, 7), (4, 2, 0.2), (5, 3, 2)");

            // LoadWith loads Orders together with each customer, and AssociateWith filters them to
            // totals above 1.
            var customers = new DataContextBuilder("exceptions").LoadWith<Customer>(c => c.Orders)
                .AssociateWith<Customer>(c => c.Orders.Where(o => o.Total > 1m)).Build()
                .Select<Customer>().OrderBy(c => c.Id).ToList();

            // Customer 1 keeps orders 1 and 3, customer 2 keeps none, and customer 3 keeps order
            // 5.
            Assert.Equal(new[] { "1:1,3", "2:", "3:5" }, customers.Select(c => c.Id + ":" + string.Join(",", c.Orders.Select(o => o.Id))).ToArray());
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
