/*
 * Checks the grid and group aggregates that the NHibernate helper returns against LINQ to Objects
 * over Db.Orders, the in-memory copy of the seeded orders. Each test maps the view model with
 * Db.CreateMap, fills a GridCommand, runs it through Db.Run and reads single values through
 * Db.AggregateValue. Numbers are compared after rounding to four places, so averages from the
 * database and from memory are compared at one fixed precision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.Aggregates;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using Xunit;

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    public class AggregatesAndGroupsTests
    {
        private static readonly string[] Methods = { "Sum", "Count", "Average", "Min", "Max" };

        private static AggregateDescriptor Agg(string member, params string[] methods)
        {
            return new AggregateDescriptor { Member = member, Aggregates = methods.Select(m => new AggregateFunction { SourceField = member, AggregateMethodName = m }).ToList() };
        }

        /// <summary>
        /// Compares the five Price aggregates in one aggregates dictionary with the same five over
        /// the given rows, in the order of Methods. The int count is widened to decimal with the
        /// rest. For the filtered rows of the first test the values are 33.5, 9, 3.7222, 1.50 and
        /// 7.80.
        /// </summary>
        private static void AssertFive(object aggregates, IEnumerable<Order> rows)
        {
            var prices = rows.Select(x => x.Price).ToList();
            Assert.Equal(new[] { prices.Sum(), prices.Count, Math.Round(prices.Average(), 4), prices.Min(), prices.Max() },
                         Methods.Select(m => Math.Round(Convert.ToDecimal(Db.AggregateValue(aggregates, "Price", m)), 4)));
        }

        [Fact]
        public void FilteredPageWithTwoGroupLevelsGetsFullTotalsForItsCutGroups()
        {
            Db.CreateMap();
            // A price above 1 drops Milk (0.90) and leaves 9 rows. Sorted by customer and then
            // quantity, Ann's three rows and Bob's Bread fill page 1, so page 2 holds Cheese, Jam,
            // Eggs and Tea. Bob's group is cut by the page, yet its totals must still cover Bread.
            var command = new GridCommand { Page = 2, PageSize = 4 };
            command.FilterDescriptors.Add(new FilterDescriptor { Member = "Price", Operator = FilterOperator.IsGreaterThan, Value = "1" });
            command.GroupDescriptors.Add(new GroupDescriptor { Member = "CustomerName" });
            command.GroupDescriptors.Add(new GroupDescriptor { Member = "Quantity" });
            command.Aggregates.Add(Agg("Price", Methods));

            var model = Db.Run(command);

            var rows = Db.Orders.Where(x => x.Price > 1).ToList();
            AssertFive(model.Aggregates, rows);
            var groups = model.Data.Cast<CustomAggregateFunctionsGroup>().ToList();
            // Keys come in ordinal order, with uppercase before lowercase, so "cid" follows "Dan".
            Assert.Equal(new object[] { "Bob", "Dan", "cid" }, groups.Select(g => g.Key));
            foreach (var group in groups)
                AssertFive(group.Aggregates, rows.Where(x => x.Customer.Name == (string)group.Key));
            var dan = groups[1].Items.Cast<CustomAggregateFunctionsGroup>().ToList();
            // Dan's rows on the page split by Quantity into Jam (1) and Eggs (12).
            Assert.Equal(new object[] { 1, 12 }, dan.Select(g => g.Key));
            Assert.True(groups.All(g => g.HasSubgroups && g.Member == "CustomerName") && dan.All(g => !g.HasSubgroups && g.Member == "Quantity"));
            Assert.Equal("Eggs", Assert.Single(dan[1].Items.Cast<OrderViewModel>()).Product);
            AssertFive(dan[1].Aggregates, rows.Where(x => x.Product == "Eggs"));
        }

        [Fact]
        public void PathAndRenamedMembersAggregateTheirMappedColumns()
        {
            // Remapping Quantity to Flags on top of the base map makes the Quantity sum 36, the
            // total of Flags, instead of 34, the total of Quantity.
            Db.CreateMap().MapProperty(vm => vm.Quantity, o => o.Flags);
            var command = new GridCommand();
            command.Aggregates.Add(Agg("CustomerName", "Min", "Max"));
            command.Aggregates.Add(Agg("Quantity", "Sum"));
            command.Aggregates.Add(Agg("ReferrerName", "Min"));

            var model = Db.Run(command);

            // Min and max also work on a string column. "Ann" is the least name and "cid" the
            // greatest, because lowercase sorts after uppercase. ReferrerName's minimum "Ann"
            // comes from Dan's orders, whose customer was referred by Ann.
            Assert.Equal("Ann", Db.AggregateValue(model.Aggregates, "CustomerName", "Min"));
            Assert.Equal("cid", Db.AggregateValue(model.Aggregates, "CustomerName", "Max"));
            Assert.Equal(Db.Orders.Sum(x => x.Flags), Convert.ToInt32(Db.AggregateValue(model.Aggregates, "Quantity", "Sum")));
            Assert.Equal("Ann", Db.AggregateValue(model.Aggregates, "ReferrerName", "Min"));
        }

        [Fact]
        public void IgnoredGroupAggregatesLeaveOnlyTheGroupsOwnFunctionsOverAllItsRows()
        {
            Db.CreateMap();
            // With group aggregates ignored, Price Max appears only in the grid totals (7.80).
            // Ann's group carries just its own Quantity sum, 4 + 2 + 1 = 7, taken over all three
            // of her rows even though page 1 shows only two.
            var command = new GridCommand { Page = 1, PageSize = 2 };
            command.GroupDescriptors.Add(new GroupDescriptor { Member = "CustomerName", AggregateFunctions = { new AggregateFunction { SourceField = "Quantity", AggregateMethodName = "Sum" } } });
            command.Aggregates.Add(Agg("Price", "Max"));

            var model = Db.Run(command, true);

            var group = Assert.Single(model.Data.Cast<CustomAggregateFunctionsGroup>());
            Assert.Equal("Ann", group.Key);
            Assert.False(group.HasSubgroups);
            Assert.Equal(2, group.Items.Cast<OrderViewModel>().Count(x => x.CustomerName == "Ann"));
            Assert.Equal("Quantity", Assert.Single(group.Aggregates).Key);
            Assert.Equal(7, Convert.ToInt32(Db.AggregateValue(group.Aggregates, "Quantity", "Sum")));
            Assert.Equal(7.80m, Convert.ToDecimal(Db.AggregateValue(model.Aggregates, "Price", "Max")));
        }
    }
}
