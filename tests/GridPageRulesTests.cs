/*
 * Tests the basic paths of the helper against the seeded orders: each filter operator, sorting
 * with paging, composite filters, the one-type helper with its own count query, and the errors for
 * unknown members and unsupported operators. Results are checked as comma-joined product names,
 * which are unique among the ten orders. Each check also looks at model.Total, the row count
 * before paging.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using Xunit;

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    public class GridPageRulesTests
    {
        private static FilterDescriptor F(string member, FilterOperator op, object value)
        {
            return new FilterDescriptor { Member = member, Operator = op, Value = value };
        }

        private static CompositeFilterDescriptor C(FilterCompositionLogicalOperator op, params IFilterDescriptor[] filters)
        {
            return new CompositeFilterDescriptor { LogicalOperator = op, FilterDescriptors = filters.ToList() };
        }

        /// <summary>
        /// Joins the product names of the page. Unless told otherwise it sorts them ordinally
        /// first, so tests that do not sort do not depend on the database's row order.
        /// </summary>
        private static string Products(GridModel model, bool sorted = true)
        {
            var names = model.Data.Cast<OrderViewModel>().Select(x => x.Product);
            return string.Join(",", sorted ? names.OrderBy(x => x, StringComparer.Ordinal) : names);
        }

        /// <summary>
        /// Values are given as strings and compared in the member's type, so "2" works for both the
        /// decimal Price and the int Quantity. Matching is case-sensitive: DoesNotContain "e" keeps
        /// Eggs, whose only e is uppercase. IsEqualTo null matches just the two real nulls, Pears
        /// and Tea, and leaves out Bread's empty Note. Path and computed members filter too: Total
        /// above 10 gives Cheese (15.60), Coffee (16.20) and Eggs (31.20).
        /// </summary>
        [Theory]
        [InlineData("Quantity", FilterOperator.IsEqualTo, "2", "Cheese,Pears,Tea")]
        [InlineData("Product", FilterOperator.IsNotEqualTo, "Milk", "Apples,Bread,Cheese,Coffee,Eggs,Jam,Pears,Plums,Tea")]
        [InlineData("Note", FilterOperator.IsEqualTo, null, "Pears,Tea")]
        [InlineData("Note", FilterOperator.IsNotEqualTo, null, "Apples,Bread,Cheese,Coffee,Eggs,Jam,Milk,Plums")]
        [InlineData("Price", FilterOperator.IsLessThan, "2", "Apples,Milk")]
        [InlineData("Price", FilterOperator.IsLessThanOrEqualTo, "2", "Apples,Milk,Pears")]
        [InlineData("Quantity", FilterOperator.IsGreaterThan, "3", "Apples,Eggs,Milk")]
        [InlineData("Quantity", FilterOperator.IsGreaterThanOrEqualTo, "3", "Apples,Coffee,Eggs,Milk")]
        [InlineData("Product", FilterOperator.StartsWith, "P", "Pears,Plums")]
        [InlineData("Product", FilterOperator.EndsWith, "s", "Apples,Eggs,Pears,Plums")]
        [InlineData("Product", FilterOperator.Contains, "ea", "Bread,Pears,Tea")]
        [InlineData("Product", FilterOperator.DoesNotContain, "e", "Eggs,Jam,Milk,Plums")]
        [InlineData("CustomerName", FilterOperator.IsEqualTo, "Bob", "Bread,Cheese,Milk")]
        [InlineData("ReferrerName", FilterOperator.IsEqualTo, "Bob", "Apples,Pears,Plums")]
        [InlineData("Total", FilterOperator.IsGreaterThan, "10", "Cheese,Coffee,Eggs")]
        public void FilterOperatorsGiveTheRowsAndTheirTotal(string member, FilterOperator op, string value, string expected)
        {
            Db.CreateMap();
            var command = new GridCommand();
            command.FilterDescriptors.Add(F(member, op, value));

            var model = Db.Run(command);

            Assert.Equal(expected, Products(model));
            Assert.Equal(expected.Split(',').Length, model.Total);
        }

        [Theory]
        [InlineData("Price-", "Cheese,Jam,Bread,Plums")]
        [InlineData("Total", "Plums,Bread,Jam,Pears")]
        [InlineData("CustomerName,Total-", "Apples,Pears,Plums,Cheese")]
        [InlineData("ReferrerName,Total", "Jam,Eggs,Plums,Pears")]
        public void SortsOrderTheFilteredFirstPage(string sorts, string expected)
        {
            Db.CreateMap();
            var command = new GridCommand { Page = 1, PageSize = 4 };
            foreach (var sort in sorts.Split(','))
                command.SortDescriptors.Add(new SortDescriptor
                {
                    Member = sort.TrimEnd('-'),
                    SortDirection = sort.EndsWith("-") ? ListSortDirection.Descending : ListSortDirection.Ascending
                });

            command.FilterDescriptors.Add(F("CustomerName", FilterOperator.IsNotEqualTo, "cid"));

            var model = Db.Run(command);

            Assert.Equal(expected, Products(model, sorted: false));
            Assert.Equal(8, model.Total);
        }

        [Fact]
        public void CompositeFiltersAndNestedOnes()
        {
            Db.CreateMap();
            // Ann's orders with Quantity above 1 are Apples (4) and Pears (2). The Or filter adds
            // to Pears and Plums the totals above 15: Cheese 15.60, Coffee 16.20 and Eggs 31.20.
            // Nesting the And inside an Or with Tea gives three rows.
            var and = C(FilterCompositionLogicalOperator.And, F("CustomerName", FilterOperator.IsEqualTo, "Ann"), F("Quantity", FilterOperator.IsGreaterThan, "1"));
            var or = C(FilterCompositionLogicalOperator.Or, F("Product", FilterOperator.StartsWith, "P"), F("Total", FilterOperator.IsGreaterThan, "15"));
            var orWithAnd = C(FilterCompositionLogicalOperator.Or, F("Product", FilterOperator.IsEqualTo, "Tea"), and);

            Func<IFilterDescriptor, GridModel> run = filter => Db.Run(new GridCommand { FilterDescriptors = { filter } });

            Assert.Equal("Apples,Pears", Products(run(and)));
            Assert.Equal("Cheese,Coffee,Eggs,Pears,Plums", Products(run(or)));
            var model = run(orWithAnd);
            Assert.Equal("Apples,Pears,Tea", Products(model));
            Assert.Equal(3, model.Total);
        }

        [Fact]
        public void CountQueryDefaultSortUnpagedAndOneTypeHelper()
        {
            Db.CreateMap();
            var command = new GridCommand { Page = 1, PageSize = 0 };
            command.FilterDescriptors.Add(F("Quantity", FilterOperator.IsGreaterThan, "1"));

            using (var session = Db.Open())
            {
                // The one-type helper returns Order rows and takes a second query for the count,
                // plus a default sort member. The rows are the seven with Quantity above 1,
                // unpaged because PageSize is 0, and ordered by Price from Milk (0.90) to Cheese
                // (7.80). Total is counted on the count query with the same filter, so its price
                // above 3 leaves Cheese, Coffee and Tea, which is 3.
                var model = new NHibernateGridCustomBindingHelper<Order>(command, session.QueryOver<Order>(),
                    session.QueryOver<Order>().Where(x => x.Price > 3m), "Price").BuildGridModel();

                var expected = Db.Orders.Where(x => x.Quantity > 1).OrderBy(x => x.Price).Select(x => x.Id);
                Assert.Equal(expected, model.Data.Cast<Order>().Select(x => x.Id));
                Assert.Equal(Db.Orders.Count(x => x.Quantity > 1 && x.Price > 3m), model.Total);
            }
        }

        [Fact]
        public void UnmappedMembersAndUnhandledOperatorsFail()
        {
            Db.CreateMap();
            var sort = new GridCommand { SortDescriptors = { new SortDescriptor { Member = "Colour" } } };
            var filter = new GridCommand { FilterDescriptors = { F("Colour", FilterOperator.IsEqualTo, "red") } };
            var containedIn = new GridCommand { FilterDescriptors = { F("Product", FilterOperator.IsContainedIn, "Tea") } };

            // An unknown member fails with an ArgumentException that quotes its name, in sorting
            // as in filtering. IsContainedIn is rejected with a NotSupportedException that names
            // the operator.
            Assert.Contains("\"Colour\"", Assert.Throws<ArgumentException>(() => Db.Run(sort)).Message);
            Assert.Contains("\"Colour\"", Assert.Throws<ArgumentException>(() => Db.Run(filter)).Message);
            Assert.Contains("IsContainedIn", Assert.Throws<NotSupportedException>(() => Db.Run(containedIn)).Message);
        }
    }
}
