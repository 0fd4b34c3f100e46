/*
 * Tests the helper's filter options against the seeded orders: case-insensitive search, value
 * resolvers, null substitutes with AcceptNullValuesWhenFiltering, and the boolean substitutes that
 * CreateMap sets for Active. Each test configures a new helper through a Func that returns it and
 * runs an ungrouped, unpaged command. It then compares the sorted Ids it gets with the sorted Ids
 * of the in-memory orders that a predicate selects. This works because the seeded objects carry
 * their database Ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Web.Mvc;
using Telerik.Web.Mvc.Infrastructure;
using TelerikMvcGridCustomBindingHelper.Assistance;
using TelerikMvcGridCustomBindingHelper.DynamicQuery;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using Xunit;
using static Telerik.Web.Mvc.FilterOperator;
using H = TelerikMvcGridCustomBindingHelper.BaseGridCustomBindingHelper<TelerikMvcGridCustomBindingHelper.Tests.Order, TelerikMvcGridCustomBindingHelper.Tests.OrderViewModel>;

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    public class FilterOptionsTests
    {
        public class Cap : IQueryValueResolver
        {
            /// <summary>
            /// Uppercases the first character, so "apples" becomes "Apples" and "ann" becomes
            /// "Ann". An empty string or a value that is not a string would throw.
            /// </summary>
            public object Resolve(object value) => char.ToUpper(((string)value)[0]) + ((string)value).Substring(1);
        }

        /// <summary>
        /// Makes "N/A" and the empty string count as null for Note. IsCaseInsensitive decides
        /// whether Milk's "n/a" counts as well.
        /// </summary>
        class NullText : INullSubstitute
        {
            public bool IsCaseInsensitive { get; set; }
            public IList<object> NullValues() => new object[] { "N/A", "" };
        }

        static FilterDescriptor F(string member, FilterOperator op, object value) => new FilterDescriptor { Member = member, Operator = op, Value = value };

        static GridModel Grid(GridCommand command, Func<H, H> options)
        {
            using (var session = Db.Open())
                return options(new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(command, session.QueryOver<Order>())).BuildGridModel();
        }

        /// <summary>
        /// Every descriptor is added at the top level, and rows must match all of them, as the
        /// two-filter resolver test shows.
        /// </summary>
        static List<int> Ids(Func<H, H> options, params FilterDescriptor[] filters) =>
            Grid(new GridCommand { FilterDescriptors = filters.ToList<IFilterDescriptor>() }, options).Data.Cast<OrderViewModel>().Select(x => x.Id).OrderBy(x => x).ToList();

        static List<int> Expected(Func<Order, bool> where) => Db.Orders.Where(where).Select(x => x.Id).OrderBy(x => x).ToList();

        [Fact]
        public void CaseInsensitiveSearchMatchesAnyCase()
        {
            Db.CreateMap();
            Assert.Equal(Expected(o => o.Customer.Name == "Ann"), Ids(h => h.UseCaseInsensitiveSearch(), F("CustomerName", Contains, "ann")));
        }

        [Fact]
        public void FiltersAreCaseSensitiveExceptOnPropertiesTheOptionsName()
        {
            Db.CreateMap();
            Func<H, H> byName = h => h.UseCaseInsensitiveSearch(o => o.Property(e => e.Customer.Name));
            // Filters are case-sensitive by default, so "ann" finds nothing. The option names
            // Customer.Name, an entity path and not the view-model member, and makes only that
            // column case-insensitive; "apples" on Product still finds no row.
            Assert.Empty(Ids(h => h, F("CustomerName", Contains, "ann")));
            Assert.Equal(Expected(o => o.Customer.Name == "Ann"), Ids(byName, F("CustomerName", Contains, "ann")));
            Assert.Empty(Ids(byName, F("Product", IsEqualTo, "apples")));
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 2)]
        public void GroupingIgnoresCaseOnlyWithTrue(bool both, int groups)
        {
            Db.CreateMap();
            var command = new GridCommand { FilterDescriptors = { F("Note", Contains, "n/A") }, GroupDescriptors = { new GroupDescriptor { Member = "Note" } } };
            // Both settings filter case-insensitively, so "n/A" matches Plums and Jam ("N/A") and
            // Milk ("n/a"), three rows. Only true also groups them case-insensitively, giving one
            // group instead of two.
            var data = Grid(command, h => h.UseCaseInsensitiveSearch(both)).Data.Cast<AggregateFunctionsGroup>().ToList();
            Assert.Equal(groups, data.Count);
            Assert.Equal(Db.Orders.Count(o => o.Note?.ToUpper() == "N/A"), data.Sum(g => g.Items.Cast<object>().Count()));
        }

        [Fact]
        public void ValueResolverTurnsFilterValueIntoQueriedValue()
        {
            Db.CreateMap();
            Assert.Equal(Expected(o => o.Product == "Apples"), Ids(h => h.AddValueResolver<Cap>(vm => vm.Product), F("Product", IsEqualTo, "apples")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ResolverWithoutMemberResolvesEveryMemberWithOneOnlyItsOwn(bool everyMember)
        {
            Db.CreateMap();
            // With no member given, the resolver also turns "ann" into "Ann" for CustomerName, so
            // both filters match and only Apples remains. Limited to Product, the CustomerName
            // filter still looks for "ann" and no row matches.
            var ids = Ids(h => everyMember ? h.AddValueResolver<Cap>() : h.AddValueResolver<Cap>(vm => vm.Product),
                          F("Product", IsEqualTo, "apples"), F("CustomerName", IsEqualTo, "ann"));
            Assert.Equal(everyMember ? Expected(o => o.Product == "Apples") : new List<int>(), ids);
        }

        /// <summary>
        /// The in-memory rule for a null filter on Note. A real null always matches. With a
        /// substitute registered (caseInsensitive not null), "" and "N/A" match too, and "n/a"
        /// matches only when case-insensitive. Case-insensitively that gives Pears, Tea, Plums,
        /// Bread, Milk and Jam.
        /// </summary>
        static bool IsNull(string note, bool? caseInsensitive) =>
            note == null || caseInsensitive != null && (note == "" || string.Equals(note, "N/A", caseInsensitive.Value ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        [Fact]
        public void NullFilterAlsoMatchesNullSubstitutes()
        {
            Db.CreateMap().SetNullSubstitute(vm => vm.Note, new NullText { IsCaseInsensitive = true });
            Assert.Equal(Expected(o => IsNull(o.Note, true)), Ids(h => h.AcceptNullValuesWhenFiltering(), F("Note", IsEqualTo, null)));
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        [InlineData(true, false, null)]
        [InlineData(false, false, true)]
        public void NullFilterRules(bool accept, bool notEqual, bool? caseInsensitive)
        {
            var map = Db.CreateMap();
            if (caseInsensitive != null)
                map.SetNullSubstitute(vm => vm.Note, new NullText { IsCaseInsensitive = caseInsensitive.Value });
            // Without AcceptNullValuesWhenFiltering the substitute is ignored, so only Pears and
            // Tea match even when a substitute is registered. With it, case-sensitive matching
            // gives five rows, and IsNotEqualTo gives the complement: Apples, Cheese, Coffee and
            // Eggs in the first case.
            Assert.Equal(Expected(o => IsNull(o.Note, accept ? caseInsensitive : null) != notEqual),
                         Ids(h => h.AcceptNullValuesWhenFiltering(accept), F("Note", notEqual ? IsNotEqualTo : IsEqualTo, null)));
        }

        [Fact]
        public void BoolFilterComparesWithSubstitutes()
        {
            Db.CreateMap();
            // The string "true" is read as a boolean and compared through the substitute "Y",
            // giving Apples, Bread, Cheese, Coffee and Eggs.
            Assert.Equal(Expected(o => o.Active == "Y"), Ids(h => h, F("Active", IsEqualTo, "true")));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        [InlineData(false, true)]
        public void BoolFilterOnFalseOrNotEqual(bool value, bool notEqual)
        {
            Db.CreateMap();
            // Equal to false and not equal to true both select the rows whose Active is not "Y",
            // and that includes null as a false substitute. Not equal to false gives the same rows
            // as equal to true.
            Assert.Equal(Expected(o => (o.Active == "Y") == (value != notEqual)), Ids(h => h, F("Active", notEqual ? IsNotEqualTo : IsEqualTo, value)));
        }

        [Fact]
        public void BoolFilterRejectsOtherOperatorsAndNonBoolValues()
        {
            Db.CreateMap();
            // Active accepts only the equality operators, and only values that can be read as
            // booleans.
            Assert.Throws<NotSupportedException>(() => Ids(h => h, F("Active", IsGreaterThan, true)));
            Assert.Throws<ArgumentException>(() => Ids(h => h, F("Active", IsEqualTo, "maybe")));
        }
    }
}
