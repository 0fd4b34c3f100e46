/*
 * Tests custom aggregate functions registered on the view model's Total member, which is computed
 * from Price times Quantity. The forms tested are a LinqAggregateFunction subclass, an
 * ExpressionAggregateFunction subclass and lambdas over IQueryOver. Each form runs the filtered,
 * grouped and paged command of the group test. Under the member Total and the method "custom", it
 * must give the values that Expected computes in memory, for the grid, for each customer group and
 * for one subgroup. A built-in Price sum is requested alongside, and it must still come out per
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.Aggregates;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using Xunit;
using Helper = TelerikMvcGridCustomBindingHelper.NHibernate.NHibernateGridCustomBindingHelper<TelerikMvcGridCustomBindingHelper.Tests.Order, TelerikMvcGridCustomBindingHelper.Tests.OrderViewModel>;

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    /// <summary>
    /// Sums Price times Quantity in the query. Over the rows with a price above 1 that sum is 91.3.
    /// </summary>
    public class LinqTotal : Helper.LinqAggregateFunction
    {
        protected override Expression<Func<IQueryOver<Order, Order>, IFutureValue<object>>> GetExpression()
        {
            return q => q.Sum(x => x.Price * x.Quantity);
        }
    }

    public class ExpressionTotal : Helper.ExpressionAggregateFunction
    {
        /// <summary>
        /// The field is static, so every instance shares it. Each test sets it before building its
        /// grid, which depends on the tests not running in parallel. Any value not matched below,
        /// null included, gives the sum.
        /// </summary>
        public static string Method;

        protected override AggregateExpression GetExpression()
        {
            switch (Method)
            {
                case "Count": return Count(x => x.Quantity > 1);
                case "Average": return Average(x => x.Price * x.Quantity);
                case "Min": return Min(x => x.Price * x.Quantity);
                case "Max": return Max(x => x.Price * x.Quantity);
                default: return Sum(x => x.Price * x.Quantity);
            }
        }
    }

    public class CustomAggregatesTests
    {
        /// <summary>
        /// The in-memory counterpart of each method over the given rows. Count counts rows with
        /// Quantity above 1, which is 6 of the 9 filtered rows.
        /// </summary>
        private static readonly Dictionary<string, Func<IEnumerable<Order>, decimal>> Expected = new Dictionary<string, Func<IEnumerable<Order>, decimal>>
        {
            { "Sum", r => r.Sum(x => x.Price * x.Quantity) },
            { "Count", r => r.Count(x => x.Quantity > 1) },
            { "Average", r => r.Average(x => x.Price * x.Quantity) },
            { "Min", r => r.Min(x => x.Price * x.Quantity) },
            { "Max", r => r.Max(x => x.Price * x.Quantity) },
        };

        /// <summary>
        /// The same five aggregates as IQueryOver expressions, for the lambda registration. They
        /// are keyed like Expected, so one method name picks both.
        /// </summary>
        private static readonly Dictionary<string, Expression<Func<IQueryOver<Order, Order>, IFutureValue<object>>>> Queries = new Dictionary<string, Expression<Func<IQueryOver<Order, Order>, IFutureValue<object>>>>
        {
            { "Sum", q => q.Sum(x => x.Price * x.Quantity) },
            { "Count", q => q.Count(x => x.Quantity > 1) },
            { "Average", q => q.Average(x => x.Price * x.Quantity) },
            { "Min", q => q.Min(x => x.Price * x.Quantity) },
            { "Max", q => q.Max(x => x.Price * x.Quantity) },
        };

        /// <summary>
        /// Reads one aggregate rounded to four places; by default it reads the custom function
        /// under Total.
        /// </summary>
        private static decimal Value(object aggregates, string member = "Total", string method = "custom")
        {
            return Math.Round(Convert.ToDecimal(Db.AggregateValue(aggregates, member, method)), 4);
        }

        /// <summary>
        /// Opens its own session so the function that register adds is in place before
        /// BuildGridModel. The command filters prices above 1, groups by customer and then
        /// quantity, and asks for page 2 of 4. The checks cover the custom value for the grid, the
        /// value for Bob, Dan and cid over all their filtered rows, the Price sums per group, and
        /// Bob's single subgroup. For example, Bob's sum is 3.20 + 15.60 = 18.8, although only
        /// Cheese is on the page.
        /// </summary>
        private static void AssertTotalAndGroups(Action<Helper> register, string method)
        {
            Db.CreateMap();
            var command = new GridCommand { Page = 2, PageSize = 4 };
            command.FilterDescriptors.Add(new FilterDescriptor { Member = "Price", Operator = FilterOperator.IsGreaterThan, Value = "1" });
            command.GroupDescriptors.Add(new GroupDescriptor { Member = "CustomerName" });
            command.GroupDescriptors.Add(new GroupDescriptor { Member = "Quantity" });
            command.Aggregates.Add(new AggregateDescriptor { Member = "Price", Aggregates = { new AggregateFunction { SourceField = "Price", AggregateMethodName = "Sum" } } });
            GridModel model;
            using (var session = Db.Open())
            {
                var helper = new Helper(command, session.QueryOver<Order>());
                register(helper);
                model = helper.BuildGridModel();
            }

            var rows = Db.Orders.Where(x => x.Price > 1).ToList();
            var expected = Expected[method];
            Assert.Equal(Math.Round(expected(rows), 4), Value(model.Aggregates));
            var groups = model.Data.Cast<CustomAggregateFunctionsGroup>().ToList();
            Assert.Equal(new object[] { "Bob", "Dan", "cid" }, groups.Select(g => g.Key));
            Assert.Equal(groups.Select(g => Math.Round(expected(rows.Where(x => x.Customer.Name == (string)g.Key)), 4)), groups.Select(g => Value(g.Aggregates)));
            Assert.Equal(groups.Select(g => rows.Where(x => x.Customer.Name == (string)g.Key).Sum(x => x.Price)), groups.Select(g => Value(g.Aggregates, "Price", "sum")));
            // Bob's only row on page 2 is Cheese (Quantity 2), so his one subgroup holds it and
            // its expected value is taken over that row alone.
            var cheese = Assert.Single(groups[0].Items.Cast<CustomAggregateFunctionsGroup>());
            Assert.Equal(Math.Round(expected(rows.Where(x => x.Product == "Cheese")), 4), Value(cheese.Aggregates));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void EachRegistrationGivesTheCustomTotalAndGroupValues(int registration)
        {
            // The sum is also ExpressionTotal's default case; the field is set here so that
            // registration 1 does not depend on an earlier test.
            ExpressionTotal.Method = "Sum";
            AssertTotalAndGroups(h =>
            {
                // Registration 0 uses the LINQ subclass, 1 the expression subclass, 2 the
                // three-argument overload with the sum lambda given twice, and 3 the single lambda
                // from Queries. All four must give the same sum.
                if (registration == 0) h.AddAggregateFunction<LinqTotal>(vm => vm.Total);
                else if (registration == 1) h.AddAggregateFunction<ExpressionTotal>(vm => vm.Total);
                else if (registration == 2) h.AddAggregateFunction(vm => vm.Total, q => q.Sum(x => x.Price * x.Quantity), q => q.Sum(x => x.Price * x.Quantity));
                else h.AddAggregateFunction(vm => vm.Total, Queries["Sum"]);
            }, "Sum");
        }

        [Theory]
        [InlineData("Count")]
        [InlineData("Average")]
        [InlineData("Min")]
        [InlineData("Max")]
        public void EveryMethodAgreesInDatabaseAndInMemory(string method)
        {
            // Each method is checked twice, once through the expression subclass and once through
            // the matching lambda in Queries. Method is set first because ExpressionTotal reads
            // it.
            ExpressionTotal.Method = method;
            AssertTotalAndGroups(h => h.AddAggregateFunction<ExpressionTotal>(vm => vm.Total), method);
            AssertTotalAndGroups(h => h.AddAggregateFunction(vm => vm.Total, Queries[method]), method);
        }

        [Fact]
        public void UnconvertibleExpressionsAreRejected()
        {
            // The helper gets no query here. The test expects both failures at registration: an
            // expression that returns null gives ArgumentException, and one that cannot become an
            // aggregate gives NotSupportedException.
            var helper = new Helper(new GridCommand());
            Assert.Throws<ArgumentException>(() => helper.AddAggregateFunction(vm => vm.Total, q => null));
            Assert.Throws<NotSupportedException>(() => helper.AddAggregateFunction(vm => vm.Total, q => q.Aggregate(x => x.Price, null).Sum()));
        }
    }
}
