/*
 * Tests the Project() extension on QueryOver. From<T> returns Order entities that carry only the
 * columns mapped for view model T, and To<T> returns the view models themselves. Expected values
 * come from the in-memory Db.Orders list, read in Id order so the rows line up. Custom MapProperty
 * expressions, shared Customer joins and Include options add columns. UseProjections on the grid
 * helper must give the same page as the plain helper without loading entities, and bad targets or
 * values must throw.
 */
using System;
using System.ComponentModel;
using System.Linq;
using NHibernate;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using TelerikMvcGridCustomBindingHelper.NHibernate.Projections;
using Xunit;

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    public class TotalViewModel
    {
        public decimal Total { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
    }

    /// <summary>
    /// The test expects From&lt;UnmappedViewModel&gt; to throw InvalidOperationException because of
    /// Missing.
    /// </summary>
    public class UnmappedViewModel
    {
        public string Product { get; set; }
        public string Missing { get; set; }
    }

    public class ProjectionsTests
    {
        [Fact]
        public void FromLoadsOnlyTheMappedColumnsAndToMapsThem()
        {
            Db.CreateMap();
            using (var session = Db.Open())
            {
                var orders = session.QueryOver<Order>().OrderBy(x => x.Id).Asc.Project().From<OrderViewModel>().ToList();
                // To maps the same projected rows into view models, so derived members such as
                // Total are filled.
                var views = session.QueryOver<Order>().OrderBy(x => x.Id).Asc.Project().To<OrderViewModel>();

                Assert.Equal(Db.Orders.Select(x => new { x.Id, x.Product, x.Price, x.Quantity, x.Note, x.Active, x.Customer.Name, Referrer = x.Customer.Referrer.Name }),
                             orders.Select(x => new { x.Id, x.Product, x.Price, x.Quantity, x.Note, x.Active, x.Customer.Name, Referrer = x.Customer.Referrer.Name }));
                // Flags and Customer.Id are expected to keep their defaults because they are not
                // projected, so their sum must be 0.
                Assert.All(orders, x => Assert.Equal(0, x.Flags + x.Customer.Id));
                Assert.Equal(Db.Orders.Select(x => x.Price * x.Quantity), views.Select(x => x.Total));
                Assert.Equal(Db.Orders.Select(x => x.Customer.Name), views.Select(x => x.CustomerName));
                Assert.Equal(Db.Orders.Select(x => x.Customer.Referrer.Name), views.Select(x => x.ReferrerName));
            }
        }

        [Fact]
        public void CustomExpressionsSharedJoinsAndOptionsAddTheirColumns()
        {
            // CustomerId and CustomerName both go through Customer, so the projection must share
            // one join for them.
            GridModelMapper.CreateMap<Order, TotalViewModel>()
                .MapProperty(vm => vm.Total, o => o.Price * o.Quantity)
                .MapProperty(vm => vm.CustomerId, o => o.Customer.Id)
                .MapProperty(vm => vm.CustomerName, o => o.Customer.Name);
            using (var session = Db.Open())
            {
                // Include adds Flags, which TotalViewModel does not map, to the loaded columns.
                var orders = session.QueryOver<Order>().OrderBy(x => x.Id).Asc
                    .Project(o => o.Include(e => e.Flags)).From<TotalViewModel>().ToList();

                Assert.Equal(Db.Orders.Select(x => new { x.Price, x.Quantity, x.Flags, x.Customer.Id, x.Customer.Name }),
                             orders.Select(x => new { x.Price, x.Quantity, x.Flags, x.Customer.Id, x.Customer.Name }));
                // Product and Note are neither mapped nor included, so both must stay null; the ??
                // lets one assertion cover both.
                Assert.All(orders, x => Assert.Null(x.Product ?? x.Note));
            }
        }

        [Fact]
        public void UseProjectionsGivesTheSameSortedPage()
        {
            Db.CreateMap();
            var command = new GridCommand { Page = 2, PageSize = 3 };
            command.SortDescriptors.Add(new SortDescriptor { Member = "CustomerName", SortDirection = ListSortDirection.Descending });
            command.SortDescriptors.Add(new SortDescriptor { Member = "Product", SortDirection = ListSortDirection.Ascending });
            // A second session runs the plain helper, so its loaded entities do not count in the
            // projected session's EntityCount.
            using (var session = Db.Open())
            using (var other = Db.Open())
            {
                var plain = new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(command, other.QueryOver<Order>()).BuildGridModel();
                var projected = new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(command, session.QueryOver<Order>()).UseProjections().BuildGridModel();

                // Rows are turned into anonymous objects so Assert.Equal compares values, not
                // view-model references.
                Func<object, object> row = o => { var x = (OrderViewModel)o; return new { x.Id, x.CustomerName, x.Product, x.Price, x.Quantity, x.Total, x.Note, x.Active }; };
                Assert.Equal(plain.Data.Cast<object>().Select(row), projected.Data.Cast<object>().Select(row));
                // The test expects a full page of 3, so the equality above is not met by two empty
                // pages.
                Assert.Equal(3, projected.Data.Cast<object>().Count());
                // An EntityCount of 0 means the projected helper read column values without
                // loading Order entities.
                Assert.Equal(0, session.Statistics.EntityCount);
            }
        }

        [Fact]
        public void RejectsAnUnmappedMemberAClassWithoutDefaultConstructorAndAWrongValueType()
        {
            Db.CreateMap();
            using (var session = Db.Open())
                Assert.Throws<InvalidOperationException>(() => session.QueryOver<Order>().Project().From<UnmappedViewModel>());
            // string has no parameterless constructor to build results with.
            Assert.Throws<ArgumentException>(() => new ComplexResultTransformer(typeof(string)));
            // A string value for the decimal Price must raise PropertyAccessException.
            Assert.Throws<PropertyAccessException>(() => new ComplexResultTransformer(typeof(Order)).TransformTuple(new object[] { "x" }, new[] { "Price" }));
        }
    }
}
