/*
 * Checks how NHibernateGridCustomBindingHelper gets its query when it is given only a grid
 * command. The query comes through the integration set on GridModelMapper.Configuration, either
 * from a session factory or from a caller's INHibernateIntegration type. Recorder appends B, C, R
 * and D as its transaction and Dispose methods run, so a test can read the order of those calls.
 * Session statistics check one session and one transaction per grid. Without any integration, only
 * a helper given its own QueryOver is expected to work.
 */
using System;
using System.Data;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using TelerikMvcGridCustomBindingHelper.NHibernate.Exceptions;
using TelerikMvcGridCustomBindingHelper.NHibernate.ORMIntegration;
using Xunit;

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    public class OrmIntegrationTests
    {
        public class Recorder : INHibernateIntegration
        {
            /// <summary>
            /// Static, because the test never holds the Recorder instance that the integration
            /// uses.
            /// </summary>
            public static string Log;
            /// <summary>
            /// Each Recorder opens its own session when constructed and closes it in Dispose.
            /// </summary>
            private readonly ISession _session = Db.Open();
            public void BeginTransaction(IsolationLevel level) { _session.BeginTransaction(level); Log += "B"; }
            public void CommitTransaction() { _session.GetCurrentTransaction().Commit(); Log += "C"; }
            public void RollBackTransaction() { _session.GetCurrentTransaction().Rollback(); Log += "R"; }
            public IQueryable<T> Query<T>() => _session.Query<T>();
            public IQueryOver<T, T> QueryOver<T>() where T : class => _session.QueryOver<T>();
            public void Dispose() { _session.Dispose(); Log += "D"; }
        }

        /// <summary>
        /// The failing theory case passes a member name that the test expects to be rejected with
        /// ArgumentException.
        /// </summary>
        static GridCommand Command(string member = "Quantity") =>
            new GridCommand { FilterDescriptors = { new FilterDescriptor { Member = member, Operator = FilterOperator.IsGreaterThan, Value = "1" } } };

        static void AssertQuantityOverOne(GridModel model)
        {
            // Ids are sorted on both sides because the command has no sort descriptor, so row
            // order is not compared.
            var expected = Db.Orders.Where(o => o.Quantity > 1).Select(o => o.Id).OrderBy(x => x);
            Assert.Equal(expected, model.Data.Cast<OrderViewModel>().Select(x => x.Id).OrderBy(x => x));
            Assert.Equal(expected.Count(), model.Total);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HelperWithOnlyCommandRunsInSessionOfConfiguredFactory(bool failing)
        {
            Db.CreateMap();
            GridModelMapper.Configuration.StartNHibernateIntegration(Db.SessionFactory);
            var statistics = Db.SessionFactory.Statistics;
            // Statistics are enabled and cleared so the counts below cover only this test's grid.
            statistics.IsStatisticsEnabled = true;
            statistics.Clear();

            var helper = new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(Command(failing ? "Nope" : "Quantity"));
            if (failing)
                Assert.Throws<ArgumentException>(() => helper.BuildGridModel());
            else
                AssertQuantityOverOne(helper.BuildGridModel());

            Assert.Equal(1, statistics.SessionOpenCount);
            Assert.Equal(1, statistics.SessionCloseCount);
            Assert.Equal(1, statistics.TransactionCount);
            // The failing case still opens and closes a session and starts a transaction, but it
            // is expected to commit none.
            Assert.Equal(failing ? 0 : 1, statistics.SuccessfulTransactionCount);
            // The closed session left the thread's session context, so the next grid gets a new one.
            AssertQuantityOverOne(new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(Command()).BuildGridModel());
        }

        [Fact]
        public void HelperWithOnlyCommandRunsInCallersIntegration()
        {
            Db.CreateMap();
            GridModelMapper.Configuration.StartNHibernateIntegration<Recorder>();
            Recorder.Log = "";
            AssertQuantityOverOne(new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(Command()).BuildGridModel());
            // Begin, commit and dispose, with no rollback, because the filter is valid.
            Assert.Equal("BCD", Recorder.Log);
        }

        [Fact]
        public void WithoutIntegrationOnlyHelperWithItsOwnQueryWorks()
        {
            Db.CreateMap();
            // The configured factory is saved and put back in finally, so later tests still find
            // an integration.
            var configured = GridModelMapper.ORMIntegrationFactory;
            try
            {
                Assert.Throws<ArgumentNullException>(() => GridModelMapper.Configuration.StartNHibernateIntegration((ISessionFactory)null));
                GridModelMapper.ORMIntegrationFactory = null;
                // With no factory, the command-only helper throws NHibernateIntegrationException,
                // while a helper given a session's QueryOver still works.
                Assert.Throws<NHibernateIntegrationException>(() => new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(Command()).BuildGridModel());
                using (var session = Db.Open())
                    AssertQuantityOverOne(new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(Command(), session.QueryOver<Order>()).BuildGridModel());
            }
            finally
            {
                GridModelMapper.ORMIntegrationFactory = configured;
            }
        }
    }
}
