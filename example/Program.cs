// What a grid action does with the helper: NHibernate mapped by code on PostgreSQL, a few customers and
// orders, a view model mapped onto the entity, and the grid's command turned into a GridModel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using NHibernate.Tool.hbm2ddl;
using Telerik.Web.Mvc;
using TelerikMvcGridCustomBindingHelper.Aggregates;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.NHibernate;

/// <summary>
/// NHibernate entity; its members are virtual so NHibernate can build lazy-loading proxies of it,
/// as for the Customer of an Order.
/// </summary>
public class Customer
{
    public virtual int Id { get; set; }
    public virtual string Name { get; set; }
}

/// <summary>
/// Entity of one order line; its Customer is a many-to-one reference stored in the customer_id
/// column mapped in BuildSessionFactory.
/// </summary>
public class Order
{
    public virtual int Id { get; set; }
    public virtual Customer Customer { get; set; }
    public virtual string Product { get; set; }
    public virtual decimal Price { get; set; }
    public virtual int Quantity { get; set; }
}

/// <summary>
/// Rows the grid shows; CustomerName and Total have no Order property of the same name, so Main
/// maps them explicitly.
/// </summary>
public class OrderViewModel
{
    public int Id { get; set; }
    public string CustomerName { get; set; }
    public string Product { get; set; }
    public decimal Price { get; set; }
    public int Quantity { get; set; }
    public decimal Total { get; set; }
}

public static class Program
{
    public static void Main()
    {
        // GRID_HELPER_CONNECTION, when set, replaces the local PostgreSQL connection string that
        // follows.
        var connectionString = System.Environment.GetEnvironmentVariable("GRID_HELPER_CONNECTION")
                               ?? "Host=127.0.0.1;Port=5432;Username=gridhelper;Password=gridhelper;Database=gridhelper";
        // Building the factory also drops and recreates both tables, so Seed starts from empty
        // tables on every run.
        var sessionFactory = BuildSessionFactory(connectionString);
        Seed(sessionFactory);

        // Grid member names are resolved against this map: CustomerName reads Customer.Name and
        // Total is Price * Quantity, e.g. 1.50 x 4 = 6.00 for the Apples order.
        GridModelMapper.CreateMap<Order, OrderViewModel>()
            .MapProperty(vm => vm.CustomerName, o => o.Customer.Name)
            .MapProperty(vm => vm.Total, o => o.Price * o.Quantity);
        // Comes after the map is registered and before the helper is built at 78, handing the
        // session factory to the NHibernate integration.
        GridModelMapper.Configuration.StartNHibernateIntegration(sessionFactory);

        // Page 1 of 3 rows, orders of at least 2 items, grouped by customer, sorted by product, with the
        // grid's footer aggregates.
        var command = new GridCommand { Page = 1, PageSize = 3 };
        command.SortDescriptors.Add(new SortDescriptor { Member = "Product", SortDirection = ListSortDirection.Ascending });
        // The value is a string, as the grid posts it; the where clause converts it to the mapped
        // property's type, so "2" becomes the int 2, and of the seeded orders only Bread (quantity
        // 1) fails it.
        command.FilterDescriptors.Add(new FilterDescriptor { Member = "Quantity", Operator = FilterOperator.IsGreaterThanOrEqualTo, Value = "2" });
        // Grouping happens in memory on the view model's property of this name, so the member must
        // be a public OrderViewModel property.
        command.GroupDescriptors.Add(new GroupDescriptor { Member = "CustomerName", SortDirection = ListSortDirection.Ascending });
        // Method names are spelled as AggregateMethod members; AggregatesContainer reports them in
        // lower case, as sum and count.
        command.Aggregates.Add(new AggregateDescriptor
        {
            Member = "Quantity",
            Aggregates = { new AggregateFunction { SourceField = "Quantity", AggregateMethodName = "Sum" },
                           new AggregateFunction { SourceField = "Quantity", AggregateMethodName = "Count" } }
        });
        command.Aggregates.Add(new AggregateDescriptor
        {
            Member = "Price",
            Aggregates = { new AggregateFunction { SourceField = "Price", AggregateMethodName = "Average" },
                           new AggregateFunction { SourceField = "Price", AggregateMethodName = "Max" } }
        });

        // BuildGridModel first runs the subclass's EnsureDataSourceIsProcessed, then returns the
        // page, the total and the aggregates left in the helper's fields.
        var model = new NHibernateGridCustomBindingHelper<Order, OrderViewModel>(command).BuildGridModel();

        // Total is the helper's long count narrowed to int.
        Console.WriteLine("Total: {0}", model.Total);
        Console.WriteLine("Aggregates: {0}", Describe(model.Aggregates));
        // Data holds groups rather than rows because a group descriptor was given; with one
        // grouping level each group's Items are OrderViewModel rows, as the inner cast expects.
        foreach (CustomAggregateFunctionsGroup group in model.Data)
        {
            // Key is the CustomerName value shared by the group's rows.
            Console.WriteLine("Group {0} = {1}: {2}", group.Member, group.Key, Describe(group.Aggregates));
            foreach (OrderViewModel order in group.Items)
                Console.WriteLine("  {0,-8} {1,8:0.00} x {2} = {3,8:0.00}", order.Product, order.Price, order.Quantity, order.Total);
        }
    }

    /// <summary>
    /// Expects member -&gt; (method -&gt; value) dictionaries, the shape CalculateAggregates gives
    /// each group; a Quantity entry with sum 6 and count 2 prints as Quantity {sum = 6, count = 2}.
    /// </summary>
    private static string Describe(object aggregates)
    {
        return string.Join(", ", ((IDictionary<string, object>)aggregates).Select(member =>
            member.Key + " {" + string.Join(", ", ((IDictionary<string, object>)member.Value).Select(x => x.Key + " = " + x.Value)) + "}"));
    }

    private static ISessionFactory BuildSessionFactory(string connectionString)
    {
        var configuration = new Configuration();
        configuration.DataBaseIntegration(db =>
        {
            db.ConnectionString = connectionString;
            db.Driver<NpgsqlDriver>();
            db.Dialect<PostgreSQL83Dialect>();
        });

        var mapper = new ModelMapper();
        mapper.Class<Customer>(m =>
        {
            m.Table("example_customer");
            // Identity ids are assigned by the database on insert, so Save in Seed writes each row
            // at once to learn its Id.
            m.Id(x => x.Id, id => id.Generator(Generators.Identity));
            m.Property(x => x.Name);
        });
        mapper.Class<Order>(m =>
        {
            m.Table("example_order");
            m.Id(x => x.Id, id => id.Generator(Generators.Identity));
            m.ManyToOne(x => x.Customer, x => x.Column("customer_id"));
            m.Property(x => x.Product);
            m.Property(x => x.Price);
            m.Property(x => x.Quantity);
        });
        // Compiles only the two classes registered on this mapper.
        configuration.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());

        // Create(false, true) prints no script but executes it against the database, dropping and
        // recreating the tables.
        new SchemaExport(configuration).Create(false, true);
        return configuration.BuildSessionFactory();
    }

    private static void Seed(ISessionFactory sessionFactory)
    {
        // All three customers and seven orders go in one transaction; customers are saved first so
        // each order's customer_id refers to a stored row.
        using (var session = sessionFactory.OpenSession())
        using (var transaction = session.BeginTransaction())
        {
            var ann = new Customer { Name = "Ann" };
            var bob = new Customer { Name = "Bob" };
            var eve = new Customer { Name = "Eve" };
            session.Save(ann);
            session.Save(bob);
            session.Save(eve);
            session.Save(new Order { Customer = ann, Product = "Apples", Price = 1.50m, Quantity = 4 });
            session.Save(new Order { Customer = ann, Product = "Pears", Price = 2.00m, Quantity = 2 });
            session.Save(new Order { Customer = bob, Product = "Bread", Price = 3.20m, Quantity = 1 });
            session.Save(new Order { Customer = bob, Product = "Cheese", Price = 7.80m, Quantity = 2 });
            session.Save(new Order { Customer = bob, Product = "Milk", Price = 0.90m, Quantity = 6 });
            session.Save(new Order { Customer = eve, Product = "Coffee", Price = 5.40m, Quantity = 3 });
            session.Save(new Order { Customer = eve, Product = "Tea", Price = 4.10m, Quantity = 2 });
            // Without Commit the transaction is rolled back on dispose and nothing is stored.
            transaction.Commit();
        }
    }
}
