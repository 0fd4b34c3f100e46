/*
 * Builds page 2 of a three-row grid, sorted by Product and filtered to Quantity above 1, and
 * checks it against the same query run in memory on Db.Orders. Rows must match on product,
 * customer name and price times quantity, while Total must count every filtered order and not just
 * the page.
 */
using System.ComponentModel;
using System.Linq;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using Xunit;

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    public class GridPageTests
    {
        [Fact]
        public void SortedFilteredSecondPageAndItsTotal()
        {
            Db.CreateMap();
            // Page 2 of size 3 matches the Skip(3).Take(3) of the expected list.
            var command = new GridCommand { Page = 2, PageSize = 3 };
            command.SortDescriptors.Add(new SortDescriptor { Member = "Product", SortDirection = ListSortDirection.Ascending });
            // The filter value is the string "1", while the expected query compares Quantity > 1
            // numerically.
            command.FilterDescriptors.Add(new FilterDescriptor { Member = "Quantity", Operator = FilterOperator.IsGreaterThan, Value = "1" });

            using (var session = Db.Open())
            {
                var model = new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(command, session.QueryOver<Order>()).BuildGridModel();

                var expected = Db.Orders.Where(x => x.Quantity > 1).OrderBy(x => x.Product, System.StringComparer.Ordinal).Skip(3).Take(3).ToList();
                var page = model.Data.Cast<OrderViewModel>().ToList();
                Assert.Equal(expected.Select(x => x.Product), page.Select(x => x.Product));
                Assert.Equal(expected.Select(x => x.Customer.Name), page.Select(x => x.CustomerName));
                Assert.Equal(expected.Select(x => x.Price * x.Quantity), page.Select(x => x.Total));
                // Total counts all filtered orders, whatever the page.
                Assert.Equal(Db.Orders.Count(x => x.Quantity > 1), model.Total);
            }
        }
    }
}
