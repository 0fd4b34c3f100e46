/*
 * Sets up the fixture that every test shares. It builds an NHibernate session factory on
 * PostgreSQL whose tables are dropped and created, then seeds them with four customers and ten
 * orders. The same order objects stay in the Orders list, and tests query them with LINQ to get
 * their expected results. The initializer of SessionFactory does all of this once. The other
 * members open sessions, build a grid model for a command, register the standard view-model map
 * and read one value out of an aggregates dictionary.
 */
using System.Collections.Generic;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Context;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using NHibernate.Tool.hbm2ddl;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.NHibernate;
using TelerikMvcGridCustomBindingHelper.Mapper;
using Xunit;

// The tests share one database, the static GridModelMapper and its ORM integration: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelerikMvcGridCustomBindingHelper.Tests
{
    /// <summary>
    /// Members are virtual so NHibernate can proxy these entities, as it may do for the Customer
    /// and Referrer references.
    /// </summary>
    public class Customer
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual Customer Referrer { get; set; }
    }

    public class Order
    {
        public virtual int Id { get; set; }
        public virtual Customer Customer { get; set; }
        public virtual string Product { get; set; }
        public virtual decimal Price { get; set; }
        public virtual int Quantity { get; set; }
        public virtual int Flags { get; set; }
        public virtual string Note { get; set; }
        public virtual string Active { get; set; }
    }

    /// <summary>
    /// CreateMap maps only CustomerName, ReferrerName, Total and Active. Tests rely on Id, Product,
    /// Price, Quantity and Note reaching the Order properties of the same name.
    /// </summary>
    public class OrderViewModel
    {
        public int Id { get; set; }
        public string CustomerName { get; set; }
        public string ReferrerName { get; set; }
        public string Product { get; set; }
        public decimal Price { get; set; }
        public int Quantity { get; set; }
        public decimal Total { get; set; }
        public string Note { get; set; }
        public bool? Active { get; set; }
    }

    /// <summary>
    /// The PostgreSQL database of the tests (setting GRID_HELPER_CONNECTION, default on 127.0.0.1), its
    /// schema made anew and filled with the orders below once per run.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// This field must stay above SessionFactory. Static initializers run in text order, and
        /// Build fills this list, which would still be null if the two were swapped.
        /// </summary>
        public static readonly List<Order> Orders = new List<Order>();
        public static readonly ISessionFactory SessionFactory = Build();

        public static ISession Open()
        {
            return SessionFactory.OpenSession();
        }

        /// <summary>The grid model of the command over all orders.</summary>
        public static GridModel Run(GridCommand command, bool ignoreGroupAggregates = false)
        {
            // The model is built while the session is open; callers read it only after the session
            // has been disposed.
            using (var session = Open())
                return new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(command, session.QueryOver<Order>()).IgnoreGroupAggregates(ignoreGroupAggregates).BuildGridModel();
        }

        /// <summary>One value of a grid's or a group's aggregates: member -> (method -> value).</summary>
        public static object AggregateValue(object aggregates, string member, string method)
        {
            // The aggregates are read as a dictionary from member name to a dictionary keyed by
            // lowercased method name, so "Sum" is looked up as "sum".
            return ((IDictionary<string, object>)((IDictionary<string, object>)aggregates)[member])[method.ToLowerInvariant()];
        }

        /// <summary>
        /// The map every test starts from: CustomerName -> Customer.Name, ReferrerName -> Customer.Referrer.Name,
        /// Total -> Price * Quantity, and Active stored as "Y" for true, "N" or null for false.
        /// </summary>
        public static GridModelMap<Order, OrderViewModel> CreateMap()
        {
            // Returns the map so that a test can add to it, as the renamed-member and
            // null-substitute tests do.
            return GridModelMapper.CreateMap<Order, OrderViewModel>()
                .MapProperty(vm => vm.CustomerName, o => o.Customer.Name)
                .MapProperty(vm => vm.ReferrerName, o => o.Customer.Referrer.Name)
                .MapProperty(vm => vm.Total, o => o.Price * o.Quantity)
                .SetBooleanSubstitutes(vm => vm.Active, new object[] { "Y" }, new object[] { "N", null });
        }

        private static ISessionFactory Build()
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.ConnectionString = System.Environment.GetEnvironmentVariable("GRID_HELPER_CONNECTION")
                                      ?? "Host=127.0.0.1;Port=5432;Username=gridhelper;Password=gridhelper;Database=gridhelper";
                db.Driver<NpgsqlDriver>();
                db.Dialect<PostgreSQL83Dialect>();
            });
            configuration.CurrentSessionContext<ThreadStaticSessionContext>();
            var mapper = new ModelMapper();
            mapper.Class<Customer>(m =>
            {
                m.Table("test_customer");
                m.Id(x => x.Id, id => id.Generator(Generators.Identity));
                m.Property(x => x.Name);
                m.ManyToOne(x => x.Referrer, x => x.Column("referrer_id"));
            });
            mapper.Class<Order>(m =>
            {
                m.Table("test_order");
                m.Id(x => x.Id, id => id.Generator(Generators.Identity));
                m.ManyToOne(x => x.Customer, x => x.Column("customer_id"));
                m.Property(x => x.Product);
                m.Property(x => x.Price);
                m.Property(x => x.Quantity);
                m.Property(x => x.Flags);
                m.Property(x => x.Note);
                m.Property(x => x.Active);
            });
            configuration.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
            // Drops and creates the tables without printing the script, so each run starts from
            // empty test_customer and test_order tables whose identities start over.
            new SchemaExport(configuration).Create(false, true);
            var sessionFactory = configuration.BuildSessionFactory();

            var ann = new Customer { Name = "Ann" };
            var bob = new Customer { Name = "Bob" };
            var cid = new Customer { Name = "cid" };
            var dan = new Customer { Name = "Dan" };
            // Each order's Total is Price times Quantity, ranging from 3.00 for Plums to 31.20 for
            // Eggs. Milk at 0.90 is the only price at or below 1, which the price filters in the
            // tests rely on.
            Orders.AddRange(new[]
            {
                new Order { Customer = ann, Product = "Apples", Price = 1.50m, Quantity = 4, Flags = 5, Note = "fresh", Active = "Y" },
                new Order { Customer = ann, Product = "Pears", Price = 2.00m, Quantity = 2, Flags = 4, Note = null, Active = "N" },
                new Order { Customer = ann, Product = "Plums", Price = 3.00m, Quantity = 1, Flags = 1, Note = "N/A", Active = null },
                new Order { Customer = bob, Product = "Bread", Price = 3.20m, Quantity = 1, Flags = 6, Note = "", Active = "Y" },
                new Order { Customer = bob, Product = "Cheese", Price = 7.80m, Quantity = 2, Flags = 2, Note = "aged", Active = "Y" },
                new Order { Customer = bob, Product = "Milk", Price = 0.90m, Quantity = 6, Flags = 7, Note = "n/a", Active = "N" },
                new Order { Customer = cid, Product = "Coffee", Price = 5.40m, Quantity = 3, Flags = 4, Note = "Dark", Active = "Y" },
                new Order { Customer = cid, Product = "Tea", Price = 4.10m, Quantity = 2, Flags = 0, Note = null, Active = null },
                new Order { Customer = dan, Product = "Eggs", Price = 2.60m, Quantity = 12, Flags = 3, Note = "free range", Active = "Y" },
                new Order { Customer = dan, Product = "Jam", Price = 3.90m, Quantity = 1, Flags = 4, Note = "N/A", Active = "N" },
            });
            using (var session = sessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                foreach (var customer in new[] { ann, bob, cid, dan })
                    session.Save(customer);
                // The referrers form a ring and are set only after all four customers are saved,
                // so no save points at an unsaved customer. NHibernate writes these changes to the
                // now persistent customers when the transaction commits. An order's ReferrerName
                // is therefore Bob for Ann, cid for Bob, Dan for cid and Ann for Dan.
                ann.Referrer = bob;
                bob.Referrer = cid;
                cid.Referrer = dan;
                dan.Referrer = ann;
                // Saving fills in each order's identity Id, so the objects in Orders carry the
                // same Ids as the table rows, which tests compare against.
                foreach (var order in Orders)
                    session.Save(order);
                transaction.Commit();
            }
            return sessionFactory;
        }
    }
}
