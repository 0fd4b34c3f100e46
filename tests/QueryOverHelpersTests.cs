/*
 * Exercises the QueryOver extensions and projection classes against the in-memory Db.Orders data.
 * Expression aggregates are built from one QueryOver and read through Value, without narrowing
 * that query. ToSqlString turns an expression into an SQL fragment with {property} placeholders.
 * BetterSqlProjection, the operator projections and FluentOperatorProjection are checked for
 * per-row and aggregated values. AggregatesHelper must respect the query's join and filters, and
 * Generator.GetCriteriaAliasFor splits a dotted path into alias parts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using P = NHibernate.Criterion.Projections;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using TelerikMvcGridCustomBindingHelper.NHibernate.Aggregates;
using TelerikMvcGridCustomBindingHelper.NHibernate.Projections;
using TelerikMvcGridCustomBindingHelper.NHibernate.Util;
using Xunit;

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    public class QueryOverHelpersTests
    {
        [Fact]
        public void ExpressionAggregatesAreFutureValues()
        {
            var o = Db.Orders;
            // The current culture is saved here and set back after the session, so the German
            // culture applies only to this test.
            var culture = CultureInfo.CurrentCulture;
            // A culture that writes 3,5: the SQL keeps 3.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            using (var s = Db.Open())
            {
                // One query for all: a count's condition must not reach the other aggregates.
                var q = s.QueryOver<Order>();
                // In SQL, Note <> 'it''s' is not true for null notes, which the expected count
                // states as Note != null. The quote in it's must also survive rendering.
                var count = q.Count(x => x.Price > 3.5m && x.Note != "it's");
                var nulls = q.Count(x => x.Note == null);
                var sum = q.Sum(x => x.Price * (x.Quantity + 1));
                var avg = q.Average(x => x.Price);
                // The last argument is the NHibernate result type, so Value comes back as double
                // for min and as int for max.
                var min = q.Min(x => x.Price - x.Quantity, NHibernateUtil.Double);
                var max = q.Max(x => x.Quantity, NHibernateUtil.Int32);
                // Sum<decimal>() gives a typed Value, compared below without conversion.
                var agg = q.Aggregate(x => x.Price * x.Quantity).Sum<decimal>();

                Assert.Equal(o.Sum(x => x.Price * (x.Quantity + 1)), Convert.ToDecimal(sum.Value));
                Assert.Equal(o.Count(x => x.Price > 3.5m && x.Note != null && x.Note != "it's"), Convert.ToInt32(count.Value));
                Assert.Equal(o.Count(x => x.Note == null), Convert.ToInt32(nulls.Value));
                Assert.Equal(o.Average(x => x.Price), Convert.ToDecimal(avg.Value));
                Assert.Equal((double)o.Min(x => x.Price - x.Quantity), min.Value);
                Assert.Equal(o.Max(x => x.Quantity), max.Value);
                Assert.Equal(o.Sum(x => x.Price * x.Quantity), agg.Value);
                // Listing q afterwards still returns every order, so none of the count conditions
                // was added to q.
                Assert.Equal(o.Count, q.List().Count);
            }
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void SqlProjectionGroupsByItsOwnExpression()
        {
            using (var s = Db.Open())
            {
                // group: true makes the SQL expression a grouping column, so RowCount counts rows
                // per distinct doubled quantity; for quantities 1, 1 and 2 the rows are (2, 2) and
                // (4, 1).
                var rows = s.CreateCriteria<Order>().SetProjection(P.ProjectionList()
                    .Add(new BetterSqlProjection("{Quantity} * 2", "doubled", NHibernateUtil.Int32, group: true)).Add(P.RowCount())).List<object[]>();

                // Both sides are sorted by key, since the grouped query has no ORDER BY.
                Assert.Equal(Db.Orders.GroupBy(x => x.Quantity * 2).OrderBy(g => g.Key).Select(g => new object[] { g.Key, g.Count() }), rows.OrderBy(x => (int)x[0]));
            }
        }

        [Fact]
        public void ToSqlStringRendersOperatorsConstantsAndPathsOnly()
        {
            Expression<Func<Order, bool>> e = x => x.Price + 1 - x.Flags * 2 / x.Quantity >= 0 && x.Flags < 1 && x.Flags <= 2
                                                   && x.Flags == 3 && x.Customer.Name != "O'Neil" && x.Price > 4m;
            // Arithmetic is parenthesised, && becomes a flat and, == becomes =, != becomes <>, the
            // quote in O'Neil is doubled and 4m renders as 4.
            Assert.Equal("(({Price} + 1) - (({Flags} * 2) / {Quantity})) >= 0 and {Flags} < 1 and {Flags} <= 2 and {Flags} = 3 and {Customer.Name} <> 'O''Neil' and {Price} > 4",
                         e.ToSqlString());
            Expression<Func<Order, bool>> or = x => x.Flags > 1 || x.Price > 1, call = x => x.Product.StartsWith("A");
            // Both || and method calls must be rejected with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => or.ToSqlString());
            Assert.Throws<NotSupportedException>(() => call.ToSqlString());
        }

        [Fact]
        public void OperatorProjectionsGiveThePerRowValue()
        {
            using (var s = Db.Open())
            {
                // Two projections give object[] rows of Price*Quantity and Flags & 4; for example
                // Flags 5 yields 4 and Flags 3 yields 0.
                var rows = s.QueryOver<Order>().OrderBy(x => x.Id).Asc.Select(
                    new ArithmeticOperatorProjection(SqlOperator.Multiply, NHibernateUtil.Decimal, P.Property("Price"), P.Property("Quantity")),
                    new BitwiseOperatorProjection(BitwiseOperator.And, NHibernateUtil.Int32, P.Property("Flags"), P.Constant(4))).List<object[]>();

                Assert.Equal(Db.Orders.Select(x => new object[] { x.Price * x.Quantity, x.Flags & 4 }), rows);
            }
            // AndAlso is not an arithmetic operator, so the constructor rejects it.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ArithmeticOperatorProjection(SqlOperator.AndAlso, NHibernateUtil.Boolean));
        }

        [Fact]
        public void FluentOperatorProjectionAggregatesTwoColumns()
        {
            var totals = Db.Orders.Select(x => x.Price * x.Quantity).ToList();
            using (var s = Db.Open())
            {
                // A factory, so each aggregate gets a fresh projection over its own QueryOver.
                Func<FluentOperatorProjection> p = () => new FluentOperatorProjection(s.QueryOver<Order>(), ArithmeticOperator.Multiply, "Price", "Quantity", NHibernateUtil.Decimal);
                var values = new[] { p().Sum(), p().Count(), p().Average(), p().Min(), p().Max() };
                // The Int64 result type lets the sum be compared with a long sum of Quantity plus
                // Flags.
                var flags = new FluentOperatorProjection(s.QueryOver<Order>(), ArithmeticOperator.Add, "Quantity", "Flags", NHibernateUtil.Int64).Sum();

                // All values are converted to decimal so that Count and Average compare on one
                // type.
                Assert.Equal(new[] { totals.Sum(), totals.Count, totals.Average(), totals.Min(), totals.Max() }, values.Select(x => Convert.ToDecimal(x.Value)));
                Assert.Equal(Db.Orders.Sum(x => (long)x.Quantity + x.Flags), flags.Value);
            }
        }

        [Fact]
        public void AggregatesHelperUsesTheQueryFiltersWithoutChangingIt()
        {
            var o = Db.Orders.Where(x => x.Quantity > 1 && x.Customer.Name != "Dan").ToList();
            using (var s = Db.Open())
            {
                Customer c = null;
                // The filter uses alias c on the joined Customer, so the helpers must keep that
                // join to run.
                var q = s.QueryOver<Order>().JoinAlias(x => x.Customer, () => c).Where(x => x.Quantity > 1 && c.Name != "Dan");
                var values = new[] { AggregatesHelper.Sum("Price", q), AggregatesHelper.Count("Id", q), AggregatesHelper.Avg("Price", q), AggregatesHelper.Min("Quantity", q), AggregatesHelper.Max("Price", q) };

                // Both sides are rounded to 10 places before comparing, so the average may differ
                // only in digits beyond that.
                Assert.Equal(new[] { o.Sum(x => x.Price), o.Count, Math.Round(o.Average(x => x.Price), 10), o.Min(x => x.Quantity), o.Max(x => x.Price) }, values.Select(x => Math.Round(Convert.ToDecimal(x.Value), 10)));
                // q still lists the filtered orders afterwards, so the helpers left its
                // restrictions intact.
                Assert.Equal(o.Select(x => x.Id), q.OrderBy(x => x.Id).Asc.List().Select(x => x.Id));
            }
        }

        [Fact]
        public void GetCriteriaAliasForSplitsADottedPath()
        {
            // For Customer.Address.City, the alias is gen_ plus the path before the last dot with
            // the dots removed, the association path is that same prefix, and the property is
            // City.
            var alias = Generator.GetCriteriaAliasFor("Customer.Address.City");
            Assert.Equal(new[] { "Customer.Address.City", "gen_CustomerAddress", "Customer.Address", "City" },
                         new[] { alias.SourceValue, alias.TheAlias, alias.AssociationPath, alias.Property });
            // A path with no dot has no association to alias, so it is rejected.
            Assert.Throws<ArgumentException>(() => Generator.GetCriteriaAliasFor("City"));
        }
    }
}
