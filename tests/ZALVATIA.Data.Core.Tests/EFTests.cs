/*
 * Checks EFProvider, the DbSet Save and Delete extensions and the AddZALVATIAData registration
 * against an in-memory SQLite database. xUnit builds a new EFTests for each test, so each test
 * gets a fresh open connection, a newly created schema, a fresh service provider and the user
 * "mario". Product is logical and Customer extended, so both are expected to be flagged on delete,
 * while Tag and Note are expected to be removed. Seed saves b, a and c in that order, so their IDs
 * are 1, 2 and 3, and the key lookups rely on this. Clearing the change tracker between saves
 * makes the next save arrive with a new, untracked instance of a stored row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZALVATIA.Common.Services.Miscellaneous;
using ZALVATIA.Data.Core.EF;
using ZALVATIA.Data.Core.Extensions;
using ZALVATIA.Data.Core.Middelwares;
using ZALVATIA.Data.Shared.EF;
using ZALVATIA.Data.Shared.Entities;
using ZALVATIA.Data.Shared.Entities.Interfaces;

// The library keeps static state (the resolver, the middleware's options).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVATIA.Data.Core.Tests
{
    /// <summary>
    /// Deriving from EFEntityLogical gives Product the stamp and deletion properties that the
    /// provider fills.
    /// </summary>
    public class Product : EFEntityLogical
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int Qty { get; set; }
    }

    /// <summary>
    /// Code has to be marked as the key because its name does not follow EF Core's ID convention;
    /// as a plain EFEntity, Tag is removed on delete rather than flagged.
    /// </summary>
    public class Tag : EFEntity
    {
        [Key]
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Not an EFEntity, so Customer is handled only through the DbSet extensions, which stamp it
    /// through IEPSEntityExtended.
    /// </summary>
    public class Customer : ZALVATIAEntityBase, IEPSEntityExtended
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string DBUSERINS { get; set; }
        public DateTime? DBDATEINS { get; set; }
        public string DBUSERUPD { get; set; }
        public DateTime? DBDATEUPD { get; set; }
        public bool DBDEL { get; set; }
        public string DBUSERDEL { get; set; }
        public DateTime? DBDATEDEL { get; set; }
    }

    /// <summary>
    /// Has no stamp properties, so the DbSet extensions save it as it is and remove it on delete.
    /// </summary>
    public class Note : ZALVATIAEntityBase
    {
        [Key]
        public string Code { get; set; }
        public string Text { get; set; }
    }

    public class ShopContext : DbContext
    {
        public ShopContext(SqliteConnection connection) : base(new DbContextOptionsBuilder<ShopContext>().UseSqlite(connection).Options)
        {
        }

        public DbSet<Product> Products => Set<Product>();
        public DbSet<Tag> Tags => Set<Tag>();
        public DbSet<Customer> Customers => Set<Customer>();
        public DbSet<Note> Notes => Set<Note>();
    }

    /// <summary>
    /// One generic subclass gives a provider for any entity set of the shared context.
    /// </summary>
    public class Provider<T> : EFProvider<T> where T : EFEntity
    {
        public Provider(ShopContext ctx, IServiceProvider services) : base(services)
        {
            Ctx = ctx;
            Set = ctx.Set<T>();
        }
    }

    public sealed class EFTests : IDisposable
    {
        /// <summary>
        /// The in-memory database exists only while this connection is open; Dispose closes it
        /// after the context, so the database ends with the test.
        /// </summary>
        private readonly SqliteConnection _connection = new SqliteConnection("Data Source=:memory:");
        private readonly ShopContext _ctx;
        private readonly IServiceProvider _services;
        private readonly Provider<Product> _products;

        public EFTests()
        {
            _connection.Open();
            _ctx = new ShopContext(_connection);
            _ctx.Database.EnsureCreated();
            _services = new ServiceCollection().AddZALVATIAData(o => o.UseHttpContextAccessor = true).BuildServiceProvider();
            _products = new Provider<Product>(_ctx, _services);
            // Each test starts as "mario" and may switch to another user before a later save.
            SetUser("mario");
        }

        public void Dispose()
        {
            _ctx.Dispose();
            _connection.Dispose();
        }

        private void SetUser(string name)
        {
            // Passing null leaves no HttpContext at all, which is the case of the test without an
            // authenticated user.
            _services.GetRequiredService<IHttpContextAccessor>().HttpContext = name == null ? null : new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, "test")) };
        }

        private void Seed()
        {
            _products.Save(new List<Product> { new Product { Name = "b", Qty = 2 }, new Product { Name = "a", Qty = 1 }, new Product { Name = "c", Qty = 3 } });
        }

        private static string[] Names(IEnumerable<Product> products) => products.Select(p => p.Name).ToArray();

        [Fact]
        public void Provider_loads_by_key_expression_and_dynamic_where()
        {
            Seed();
            Assert.Equal(3, _products.Load().Count);
            Assert.Equal("a", _products.LoadSingle(2).Name);
            Assert.Equal("a", _products.LoadSingle(new Dictionary<string, object> { ["ID"] = 2 }).Name);
            Assert.Equal("c", _products.LoadSingle(p => p.Qty > 2).Name);
            // The two conditions are combined with AND: Qty > 1 and Qty < 3 leave only b (2).
            Assert.Equal("b", _products.LoadSingle(new List<Expression<Func<Product, bool>>> { p => p.Qty > 1, p => p.Qty < 3 }).Name);
            // No match gives null rather than an exception.
            Assert.Null(_products.LoadSingle(p => p.Qty > 9));
            Assert.Equal(new[] { "b" }, Names(_products.Load(new List<Expression<Func<Product, bool>>> { p => p.Name == "b" })));
            // The string condition names the property; b and c come back in key order, since no
            // order is given.
            Assert.Equal(new[] { "b", "c" }, Names(_products.Load(new List<string> { "Qty > 1" })));
            Assert.Equal(3, _products.GetQueryable().Count());

            Provider<Tag> tags = new Provider<Tag>(_ctx, _services);
            tags.Save(new Tag { Code = "T1", Name = "one" });
            Assert.Equal("one", tags.LoadSingle("T1").Name);
        }

        [Fact]
        public void Provider_orders_ascending_and_descending_and_pages_with_the_total()
        {
            Seed();
            // A bare property name orders ascending.
            Assert.Equal(new[] { "a", "b", "c" }, Names(_products.Load(new List<string>(), new List<string> { "Name" })));
            Assert.Equal(new[] { "c", "b", "a" }, Names(_products.Load(new List<Expression<Func<Product, bool>>>(), new List<string> { "Name desc" })));
            // ASC is accepted in capitals, just as desc is in lower case above.
            Assert.Equal(new[] { "a", "b", "c" }, Names(_products.ApplyOrdersQueryable(_products.GetQueryable(), new List<string> { "Qty ASC" })));

            // Qty > 1 leaves c (3) and b (2), descending by Qty; page index 1 of size 1 skips c
            // and keeps b, and Total counts both matches before paging.
            EFPagedResult<Product> page = _products.Load(new List<string> { "Qty > 1" }, new List<string> { "Qty desc" }, 1, 1);
            Assert.Equal(new[] { "b" }, Names(page.Items));
            Assert.Equal(2, page.Total);
            // Page index 0 of size 2 takes the first two of the three names; Total is 3.
            page = _products.Load(new List<Expression<Func<Product, bool>>>(), new List<string> { "Name" }, 0, 2);
            Assert.Equal(new[] { "a", "b" }, Names(page.Items));
            Assert.Equal(3, page.Total);
        }

        [Fact]
        public void Provider_Save_inserts_with_stamps_then_updates_keeping_the_insert_stamps()
        {
            // On insert, both the insert user and the update user are set to the current user.
            Product inserted = _products.Save(new Product { Name = "a", Qty = 1 });
            Assert.Equal(("mario", "mario"), (inserted.DBUSERINS, inserted.DBUSERUPD));
            Assert.NotNull(inserted.DBDATEINS);

            SetUser("luigi");
            _ctx.ChangeTracker.Clear();
            // A new instance with a stored ID and null stamps takes the update path; the insert
            // stamps come back unchanged from the stored row, so only DBUSERUPD and DBDATEUPD
            // move.
            _products.Save(new Product { ID = inserted.ID, Name = "b", Qty = 2 });
            _ctx.ChangeTracker.Clear();

            Product stored = Assert.Single(_products.Load());
            Assert.Equal(("b", "mario", "luigi"), (stored.Name, stored.DBUSERINS, stored.DBUSERUPD));
            Assert.Equal(inserted.DBDATEINS, stored.DBDATEINS);
            Assert.True(stored.DBDATEUPD > stored.DBDATEINS);
        }

        [Fact]
        public async Task Without_an_authenticated_user_only_the_dates_are_stamped()
        {
            SetUser(null);
            // With no user, the user stamps stay null, but both dates are still set and, on
            // insert, equal.
            Product product = _products.Save(new Product { Name = "a" });
            Customer customer = await _ctx.Customers.Save(new Customer { Name = "a" });

            Assert.Equal((null, null), (product.DBUSERINS, product.DBUSERUPD));
            Assert.Equal(product.DBDATEINS, product.DBDATEUPD);
            Assert.NotNull(product.DBDATEINS);
            Assert.Equal((null, null), (customer.DBUSERINS, customer.DBUSERUPD));
            Assert.NotNull(customer.DBDATEINS);
        }

        [Fact]
        public void Provider_Delete_flags_a_logical_entity_and_removes_any_other()
        {
            Seed();
            // An existing key gives true, and an unknown key gives false without throwing.
            Assert.True(_products.Delete(1));
            Assert.False(_products.Delete(9));
            _products.Delete(new List<int> { 2 });
            _products.Delete(new List<Product> { _products.LoadSingle(3) });
            // Deleting by key, by a list of keys and by a list of entities all flag the row with
            // the user and a date.
            Assert.All(_products.Load(), p => Assert.True(p.DBDEL && p.DBUSERDEL == "mario" && p.DBDATEDEL != null));
            // The flagged rows are still returned by Load.
            Assert.Equal(3, _products.Load().Count);

            Provider<Tag> tags = new Provider<Tag>(_ctx, _services);
            tags.Save(new List<Tag> { new Tag { Code = "T1" }, new Tag { Code = "T2" } });
            tags.Delete("T1");
            tags.Delete(tags.LoadSingle("T2"));
            // Tag is not logical, so both deletes remove the rows.
            Assert.Empty(tags.Load());
        }

        [Fact]
        public void Provider_reloads_stored_values_and_attaches_an_entity()
        {
            Seed();
            Product product = _products.LoadSingle(1);
            // The raw update bypasses the change tracker, so the tracked product still holds "b"
            // until ReloadSingle reads the stored values again.
            _ctx.Database.ExecuteSqlRaw("UPDATE Products SET Name = 'z'");
            Assert.Equal("z", _products.ReloadSingle(product).Name);
            Assert.Equal(new[] { "z", "z", "z" }, Names(_products.ReloadQueryableEntities(_products.GetQueryable())));

            // Clearing the tracker leaves no entity with ID 2 tracked, so the first attach
            // succeeds and leaves the entity Unchanged.
            _ctx.ChangeTracker.Clear();
            Product detached = new Product { ID = 2 };
            Assert.True(_products.AttachEntity(detached));
            Assert.Equal(EntityState.Unchanged, _ctx.Entry(detached).State);
            // A second instance whose key is already tracked is refused with false.
            Assert.False(_products.AttachEntity(new Product { ID = 2 }));
        }

        [Fact]
        public async Task Set_Save_inserts_with_stamps_then_updates_keeping_the_insert_stamps()
        {
            // As with the provider, an insert sets both users and gives equal insert and update
            // dates.
            Customer inserted = await _ctx.Customers.Save(new Customer { Name = "a" });
            Assert.Equal(("mario", "mario"), (inserted.DBUSERINS, inserted.DBUSERUPD));
            Assert.Equal(inserted.DBDATEINS, inserted.DBDATEUPD);

            SetUser("luigi");
            _ctx.ChangeTracker.Clear();
            // One list holds an update of the stored customer and a new customer; the count of 2
            // below shows that the update added no row.
            await _ctx.Customers.Save(new List<Customer> { new Customer { ID = inserted.ID, Name = "b" }, new Customer { Name = "c" } });
            // Note has no stamps, and Save stores it all the same.
            await _ctx.Notes.Save(new Note { Code = "N1", Text = "x" });
            _ctx.ChangeTracker.Clear();

            Customer stored = await _ctx.Customers.FindAsync(inserted.ID);
            Assert.Equal(("b", "mario", "luigi"), (stored.Name, stored.DBUSERINS, stored.DBUSERUPD));
            Assert.Equal(inserted.DBDATEINS, stored.DBDATEINS);
            Assert.Equal(2, _ctx.Customers.Count());
            Assert.Equal("x", (await _ctx.Notes.FindAsync("N1")).Text);

            // A second context, while the first lives, commits its own set.
            using SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using ShopContext second = new ShopContext(connection);
            second.Database.EnsureCreated();
            await second.Notes.Save(new Note { Code = "N2" });
            Assert.Equal(1, second.Notes.Count());
        }

        [Fact]
        public async Task Set_Delete_flags_an_extended_entity_and_removes_any_other()
        {
            await _ctx.Customers.Save(new List<Customer> { new Customer { Name = "a" }, new Customer { Name = "b" }, new Customer { Name = "c" } });
            await _ctx.Notes.Save(new List<Note> { new Note { Code = "N1" }, new Note { Code = "N2" } });

            // Customer 1 exists, so Delete returns true.
            Assert.True(await _ctx.Customers.Delete(1));
            await _ctx.Customers.Delete(new List<int> { 2 });
            await _ctx.Customers.Delete(new List<Customer> { await _ctx.Customers.FindAsync(3) });
            Assert.All(_ctx.Customers.ToList(), c => Assert.True(c.DBDEL && c.DBUSERDEL == "mario" && c.DBDATEDEL != null));

            // Notes are removed rather than flagged, so the set ends empty.
            await _ctx.Notes.Delete("N1");
            await _ctx.Notes.Delete(await _ctx.Notes.FindAsync("N2"));
            Assert.Empty(_ctx.Notes);
        }

        [Fact]
        public void AddZALVATIAData_registers_the_accessor_only_when_asked()
        {
            // The registration in the constructor makes the static resolver hand out the accessor,
            // which carries the user "mario".
            Assert.True(StaticServicesResolver.TryResolve(out IHttpContextAccessor accessor));
            Assert.Equal("mario", accessor.HttpContext.User.Identity.Name);
            Assert.NotNull(_services.GetService<StaticServicesResolver>());

            // Registering again with the option off leaves out the accessor, and the static
            // resolver stops returning one even though no provider is built, so the registration
            // itself sets the shared static state.
            IServiceCollection services = new ServiceCollection().AddZALVATIAData(o => o.UseHttpContextAccessor = false);
            Assert.DoesNotContain(services, d => d.ServiceType == typeof(IHttpContextAccessor));
            Assert.False(StaticServicesResolver.TryResolve(out accessor));
        }
    }
}
