// Runs ZALVATIA.Data.Core as a caller does: the registration, the EF provider and the DbSet
// extensions on SQLite, then an EPSSQL business object against the SQL Server stand-in.
// Prints each step's result; exits 1 when a step fails.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;
using ZALVATIA.Data.Core.EF;
using ZALVATIA.Data.Core.EPSSQL;
using ZALVATIA.Data.Core.EPSSQL.DBObjects;
using ZALVATIA.Data.Core.EPSSQL.SQL;
using ZALVATIA.Data.Core.Extensions;
using ZALVATIA.Data.Core.Middelwares;
using ZALVATIA.Data.Shared.EF;
using ZALVATIA.Data.Shared.Entities;
using ZALVATIA.Data.Shared.Entities.Interfaces;

// Prints one result line per check and, on a failure, sets the exit code to 1 without stopping, so
// every later step still runs and prints.
void Step(string name, bool ok, string result)
{
    Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {name}: {result}");
    if (!ok)
        Environment.ExitCode = 1;
}

// Reads each row through the entity's indexer by the mapper's property names (ID, Title, Pages),
// not by the BOOKS column names.
string Titles(IEnumerable<EPSSQLEntity> rows) => string.Join(", ", rows.Select(r => $"{r["ID"]} {r["Title"]} {r["Pages"]}"));

// Setting UseHttpContextAccessor to true is what registers IHttpContextAccessor; without it,
// GetRequiredService on the next line would throw.
IServiceProvider services = new ServiceCollection().AddZALVATIAData(o => o.UseHttpContextAccessor = true).BuildServiceProvider();
// The audit stamps written below take the user name from this identity, and the DbSet Save step
// checks that DBUSERINS is "example".
services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "example") }, "example")) };

// EF Core on SQLite.
using (SqliteConnection connection = new SqliteConnection("Data Source=:memory:"))
{
    // An in-memory SQLite database lasts only while its connection stays open, so the connection
    // is opened here and handed to the context, which then works on it instead of opening its own.
    connection.Open();
    using LibraryContext ctx = new LibraryContext(connection);
    ctx.Database.EnsureCreated();
    BookProvider books = new BookProvider(ctx, services);

    // Saved in this order into an empty table, the books get IDs 1 (Dune), 2 (Emma) and 3
    // (Ulysses); the delete check below reads Dune back by ID 1.
    books.Save(new List<Book> { new Book { Title = "Dune", Pages = 412 }, new Book { Title = "Emma", Pages = 474 }, new Book { Title = "Ulysses", Pages = 730 } });
    // All three books have more than 400 pages; by title descending they are Ulysses, Emma, Dune,
    // and page index 0 of size 2 keeps Ulysses and Emma, while Total still counts all 3 matches.
    EFPagedResult<Book> page = books.Load(new List<string> { "Pages > 400" }, new List<string> { "Title desc" }, 0, 2);
    Step("EFProvider Save and Load (where, order, page)", page.Total == 3 && page.Items.Count == 2, string.Join(", ", page.Items.Select(b => b.Title)) + $" of {page.Total}");

    // Loads Emma, changes it and saves that same instance, which takes the update path.
    Book emma = books.LoadSingle(b => b.Title == "Emma");
    emma.Pages = 480;
    books.Save(emma);
    books.Delete(books.LoadSingle(b => b.Title == "Dune").ID);
    foreach (Book b in books.Load())
        Console.WriteLine($"     {b.ID} {b.Title} {b.Pages} ins {b.DBUSERINS} {b.DBDATEINS:u} upd {b.DBUSERUPD} {b.DBDATEUPD:u} deleted {b.DBDEL} {b.DBUSERDEL}");
    // Finding Dune still readable by ID 1 with DBDEL set shows the row was kept and only flagged.
    Step("EFProvider update and logical delete", books.LoadSingle(emma.ID).Pages == 480 && books.LoadSingle(1).DBDEL, "Emma 480 pages, Dune flagged deleted");

    // Reader is not handled by an EFProvider, so it is saved through the awaited DbSet extension.
    Reader reader = await ctx.Readers.Save(new Reader { Name = "Ada" });
    Step("DbSet Save", reader.DBUSERINS == "example", $"{reader.ID} {reader.Name} ins {reader.DBUSERINS} {reader.DBDATEINS:u}");
    await ctx.Readers.Delete(reader.ID);
    Step("DbSet Delete", ctx.Readers.Find(reader.ID).DBDEL, $"{reader.Name} flagged deleted by {reader.DBUSERDEL}");
}

// EPSSQL through System.Data.SqlClient, on the SQL Server stand-in over a SQLite file.
string file = Path.GetTempFileName();
using (SqliteConnection db = new SqliteConnection("Data Source=" + file))
{
    db.Open();
    SqliteCommand cmd = db.CreateCommand();
    // The view renames the columns to the mapper's property names, so rows read through it carry
    // the same Title and Pages keys as rows read from BOOKS.
    cmd.CommandText = "CREATE TABLE BOOKS (BK_ID INTEGER PRIMARY KEY AUTOINCREMENT, BK_TITLE NVARCHAR(50), BK_PAGES INT);"
        + "CREATE VIEW vBooks AS SELECT BK_ID AS ID, BK_TITLE AS Title, BK_PAGES AS Pages FROM BOOKS";
    cmd.ExecuteNonQuery();
}
using (TdsServer server = new TdsServer("Data Source=" + file))
{
    EPSSQLDAO dao = new EPSSQLDAO(eDBTipo.SQL_SERVER2012, server.ConnectionString, false);
    dao.creaDominio(new List<Type> { typeof(BookRow) });
    BookBO bo = new BookBO(dao);

    // Dune's title is stored with trailing spaces, and the LoadFromAS step below depends on them.
    int saved = bo.salva(new EPSSQLCollection { BookRow.New("Dune  ", 412), BookRow.New("Emma", 474), BookRow.New("Ulysses", 730) });
    Step("salva", saved == 3, $"{saved} inserted");
    Step("carica all", bo.carica().Count == 3, Titles(bo.carica()));
    // ID 2 is Emma because of the insert order.
    Step("carica by ID", (string)bo.carica(2)["Title"] == "Emma", Titles(new[] { bo.carica(2) }));
    // Emma (474) and Ulysses (730) have more than 450 pages; by pages descending they come back as
    // Ulysses, Emma.
    EPSSQLCollection found = bo.carica(new List<EPSSQLExpression> { EPSSQLExpression.GT("Pages", 450) }, new List<EPSSQLOrder> { EPSSQLOrder.Order("Pages", EPSSQLOrder.eOrderType.DESC) }, true);
    Step("carica with expressions and orders", found.Count == 2, Titles(found));
    // With three rows and a page size of two, a single row comes back only if the page skips the
    // first two rows, so pages count from 1 here, unlike the page index 0 of EFProvider.Load
    // above.
    Step("carica page 2 of size 2", bo.carica(2, 2).Count == 1, Titles(bo.carica(2, 2)));
    // The step passes on cancella's own result for Ulysses (ID 3); the printed list shows what
    // remains.
    Step("cancella", bo.cancella(bo.carica(3)), Titles(bo.carica()));
    EPSSQLCollection fromAS = bo.LoadFromAS("dbo.vBooks", new List<EPSSQLExpression> { EPSSQLExpression.LT("Pages", 500) }, new List<EPSSQLOrder> { EPSSQLOrder.Order("Title", EPSSQLOrder.eOrderType.ASC) });
    // Dune and Emma have fewer than 500 pages, and Dune comes first by title; the comparison with
    // "Dune" passes only if LoadFromAS returns the stored value without its trailing spaces.
    Step("LoadFromAS (trimmed)", (string)fromAS[0]["Title"] == "Dune", Titles(fromAS));
}
File.Delete(file);

/// <summary>
/// ID is the key by EF Core's naming convention and gets a generated value on insert; the stamp and
/// deletion properties come from EFEntityLogical.
/// </summary>
public class Book : EFEntityLogical
{
    public int ID { get; set; }
    public string Title { get; set; }
    public int Pages { get; set; }
}

/// <summary>
/// Declares the stamp properties itself to satisfy IEPSEntityExtended; the DbSet extensions' Save
/// and Delete fill them, as the DbSet steps check.
/// </summary>
public class Reader : ZALVATIAEntityBase, IEPSEntityExtended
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

public class LibraryContext : DbContext
{
    public LibraryContext(SqliteConnection connection) : base(new DbContextOptionsBuilder<LibraryContext>().UseSqlite(connection).Options)
    {
    }

    public DbSet<Book> Books => Set<Book>();
    public DbSet<Reader> Readers => Set<Reader>();
}

public class BookProvider : EFProvider<Book>
{
    /// <summary>
    /// The provider runs on the context and set assigned here; the base constructor receives only
    /// the services.
    /// </summary>
    public BookProvider(LibraryContext ctx, IServiceProvider services) : base(services)
    {
        Ctx = ctx;
        Set = ctx.Books;
    }
}

public class BookRow : EPSSQLEntity
{
    /// <summary>
    /// One static mapper serves every row: it names the table dbo.BOOKS and pairs each column with
    /// the property name that the indexer uses.
    /// </summary>
    private static readonly EPSSQLMapper BookMapper = new EPSSQLMapper("dbo", "BOOKS",
        new EPSSQLMapperField("BK_ID", "ID", typeof(int)),
        new EPSSQLMapperField("BK_TITLE", "Title", typeof(string)),
        new EPSSQLMapperField("BK_PAGES", "Pages", typeof(int)));

    public BookRow() : base(BookMapper)
    {
    }

    /// <summary>
    /// ID is left unset so that the insert lets AUTOINCREMENT assign it.
    /// </summary>
    public static BookRow New(string title, int pages) => new BookRow { ["Title"] = title, ["Pages"] = pages };
}

public class BookBO : EPSSQLBO
{
    /// <summary>
    /// The base business object is configured through its protected fields: the DAO it works
    /// through, and BookRow as the row type.
    /// </summary>
    public BookBO(EPSSQLDAO dao)
    {
        _DAO = dao;
        _EPSSQLCollectionType = typeof(BookRow);
    }
}
