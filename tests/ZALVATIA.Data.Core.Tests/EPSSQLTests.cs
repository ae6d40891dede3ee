/*
 * Integration tests that drive ArticoloBO end to end against a real database file. Each test
 * instance creates a temporary SQLite file holding the ARTICOLI table and the vArticoli view, then
 * starts a TdsServer over that file. Every EPSSQLDAO is built from the server's connection string
 * and has the Articolo type registered before use. Because IDs autoincrement from 1 in insert
 * order, tests can load rows by the positions their seeds were written in. Dispose stops the
 * server before deleting the file, so every test starts from an empty table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;
using Xunit;
using ZALVATIA.Data.Core.EPSSQL;
using ZALVATIA.Data.Core.EPSSQL.DBObjects;
using ZALVATIA.Data.Core.EPSSQL.SQL;

namespace ZALVATIA.Data.Core.Tests
{
    public class Articolo : EPSSQLEntity
    {
        /// <summary>
        /// Maps each ARTICOLI column to the property name that tests index entities by, together
        /// with its CLR type; ART_DEL is exposed as "DBDEL", the flag that the deleted-row filter
        /// checks.
        /// </summary>
        private static readonly EPSSQLMapper ArticoloMapper = new EPSSQLMapper("dbo", "ARTICOLI",
            new EPSSQLMapperField("ART_ID", "ID", typeof(int)),
            new EPSSQLMapperField("ART_NOME", "Nome", typeof(string)),
            new EPSSQLMapperField("ART_PREZZO", "Prezzo", typeof(decimal)),
            new EPSSQLMapperField("ART_DEL", "DBDEL", typeof(bool)),
            new EPSSQLMapperField("ART_DATA", "Data", typeof(DateTime)),
            new EPSSQLMapperField("ART_LIVELLO", "Livello", typeof(byte)));

        public Articolo() : base(ArticoloMapper)
        {
        }

        /// <summary>
        /// The cast truncates, so Livello equals the integer part of the price (1.5m gives 1);
        /// Seed's whole-number prices make Livello equal Prezzo, which the Livello = 3 filter
        /// relies on.
        /// </summary>
        public static Articolo New(string nome, decimal prezzo) => new Articolo { ["Nome"] = nome, ["Prezzo"] = prezzo, ["DBDEL"] = false, ["Livello"] = (byte)prezzo };
    }

    public class ArticoloBO : EPSSQLBO
    {
        public ArticoloBO(EPSSQLDAO dao)
        {
            _DAO = dao;
            _EPSSQLCollectionType = typeof(Articolo);
        }
    }

    public sealed class EPSSQLTests : IDisposable
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file; xUnit builds a new class instance per test,
        /// so each test gets its own database.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();
        private readonly TdsServer _server;
        private readonly ArticoloBO _bo;

        public EPSSQLTests()
        {
            using (SqliteConnection db = new SqliteConnection("Data Source=" + _file))
            {
                db.Open();
                SqliteCommand cmd = db.CreateCommand();
                // AUTOINCREMENT numbers rows 1, 2, ... in save order. The view exposes only ID,
                // Nome, Prezzo and Data, which are the columns LoadFromAS can filter on.
                cmd.CommandText = "CREATE TABLE ARTICOLI (ART_ID INTEGER PRIMARY KEY AUTOINCREMENT, ART_NOME NVARCHAR(50) NOT NULL, ART_PREZZO DECIMAL(10,2), ART_DEL BIT, ART_DATA DATETIME, ART_LIVELLO INT);"
                    + "CREATE VIEW vArticoli AS SELECT ART_ID AS ID, ART_NOME AS Nome, ART_PREZZO AS Prezzo, ART_DATA AS Data FROM ARTICOLI";
                cmd.ExecuteNonQuery();
            }
            // The schema is committed and the SQLite connection closed before the server opens the
            // same file.
            _server = new TdsServer("Data Source=" + _file);
            _bo = new ArticoloBO(Dao(eDBTipo.SQL_SERVER2012));
        }

        public void Dispose()
        {
            _server.Dispose();
            File.Delete(_file);
        }

        private EPSSQLDAO Dao(eDBTipo tipo)
        {
            EPSSQLDAO dao = new EPSSQLDAO(tipo, _server.ConnectionString, false);
            // Each DAO needs Articolo registered before the BO can map rows to entities.
            dao.creaDominio(new List<Type> { typeof(Articolo) });
            return dao;
        }

        private int Seed(params string[] names)
        {
            EPSSQLCollection list = new EPSSQLCollection();
            // Prices follow position: the first name costs 1, the second 2, and so on; salva on a
            // collection returns how many entities it saved.
            list.AddRange(names.Select((n, i) => Articolo.New(n, i + 1)));
            return _bo.salva(list);
        }

        private static string[] Names(EPSSQLCollection list) => list.Select(e => (string)e["Nome"]).ToArray();

        [Fact]
        public void carica_loads_all_a_page_by_ID_and_by_expressions_and_orders()
        {
            Assert.Equal(5, Seed("a", "b", "c", "d", "e"));

            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, Names(_bo.carica()));
            // Arguments are page and page size with pages counted from 1: page 2 of size 2 skips a
            // and b and returns c and d.
            Assert.Equal(new[] { "c", "d" }, Names(_bo.carica(2, 2)));
            Assert.Equal("b", _bo.carica(2)["Nome"]);
            Assert.Null(_bo.carica(9));
            List<EPSSQLExpression> where = new List<EPSSQLExpression> { EPSSQLExpression.BTW("Prezzo", 1.5m, 4.5m), EPSSQLExpression.NE("Nome", "c") };
            List<EPSSQLOrder> orders = new List<EPSSQLOrder> { EPSSQLOrder.Order("Prezzo", EPSSQLOrder.eOrderType.DESC) };
            // BTW 1.5–4.5 keeps b, c and d (2, 3, 4), NE drops c, and descending price gives d, b.
            Assert.Equal(new[] { "d", "b" }, Names(_bo.carica(where, orders, true)));
            // Page 2 of size 1 over the result [d, b] is b.
            Assert.Equal(new[] { "b" }, Names(_bo.carica(where, orders, true, 2, 1)));
            Assert.Equal(new[] { "e" }, Names(_bo.carica(new List<EPSSQLExpression> { EPSSQLExpression.LIKE("Nome", "e") }, null, false)));
            // Nome > 'a' keeps b–e, BETWEEN 'b' AND 'd' keeps b, c and d, and Livello = 3 leaves
            // c.
            Assert.Equal(new[] { "c" }, Names(_bo.carica(new List<EPSSQLExpression> { EPSSQLExpression.GT("Nome", "a"), EPSSQLExpression.BTW("Nome", "b", "d"), EPSSQLExpression.EQ("Livello", (byte)3) }, null, false)));
        }

        [Fact]
        public void salva_inserts_an_entity_without_ID_then_updates_it()
        {
            Articolo articolo = Articolo.New("a", 1.5m);
            Assert.True(_bo.salva(articolo));
            // Saving an entity that has no ID inserts it and writes the new key back into the
            // entity.
            Assert.Equal(1, articolo["ID"]);

            articolo["Prezzo"] = 9.25m;
            Assert.True(_bo.salva(articolo));
            EPSSQLEntity stored = Assert.Single(_bo.carica());
            Assert.Equal(9.25m, stored["Prezzo"]);

            stored["Nome"] = "z";
            // One collection can mix an update (stored) with an insert; both are counted.
            Assert.Equal(2, _bo.salva(new EPSSQLCollection { stored, Articolo.New("b", 2m) }));
            Assert.Equal(new[] { "z", "b" }, Names(_bo.carica()));
        }

        [Fact]
        public void A_failed_statement_gives_false_and_is_not_counted()
        {
            // Without Nome the insert breaks the NOT NULL constraint, so salva reports false
            // instead of throwing; in a collection the failing entity is skipped and the others
            // are still saved.
            Assert.False(_bo.salva(new Articolo { ["Prezzo"] = 1m }));
            Assert.Equal(1, _bo.salva(new EPSSQLCollection { new Articolo(), Articolo.New("a", 1m) }));
            Assert.Single(_bo.carica());
        }

        [Fact]
        public void DLogica_leaves_out_the_rows_flagged_deleted()
        {
            Seed("a", "b");
            EPSSQLEntity b = _bo.carica(2);
            b["DBDEL"] = true;
            Assert.True(_bo.salva(b));

            // With the third argument true, rows whose DBDEL is set are left out; with false they
            // are returned.
            Assert.Equal(new[] { "a" }, Names(_bo.carica(null, null, true)));
            Assert.Equal(new[] { "a", "b" }, Names(_bo.carica(null, null, false)));
            // Loading by ID also skips a row flagged deleted.
            Assert.Null(_bo.carica(2));
        }

        [Fact]
        public void cancella_deletes_an_entity_and_a_collection()
        {
            Seed("a", "b", "c");
            // A DAO of another server type against the same database must give the same results.
            ArticoloBO bo = new ArticoloBO(Dao(eDBTipo.SQL_SERVER2016));

            Assert.True(bo.cancella(bo.carica(1)));
            Assert.Equal(2, bo.cancella(bo.carica()));
            Assert.Empty(bo.carica());
        }

        [Fact]
        public void LoadFromAS_returns_the_procedures_rows_trimmed_or_the_error()
        {
            // The trailing spaces on a and b let the test check that LoadFromAS returns trimmed
            // names.
            Seed("a  ", "b  ", "c", "d");
            EPSSQLCollection all = _bo.carica();
            // b and d get 1990-03-07 and c gets 1990-03-08; a keeps no date.
            all[1]["Data"] = all[3]["Data"] = new DateTime(1990, 3, 7);
            all[2]["Data"] = new DateTime(1990, 3, 8);
            Assert.Equal(4, _bo.salva(all));
            List<EPSSQLOrder> orders = new List<EPSSQLOrder> { EPSSQLOrder.Order("Prezzo", EPSSQLOrder.eOrderType.DESC) };

            EPSSQLCollection rows = _bo.LoadFromAS("dbo.vArticoli", new List<EPSSQLExpression> { EPSSQLExpression.GE("Prezzo", 2), EPSSQLExpression.NE("Nome", DBNull.Value) }, orders);
            // Prezzo >= 2 keeps b, c and d, NE with DBNull keeps rows whose Nome is not null, and
            // descending price orders them d, c, b; the view name is accepted with or without the
            // dbo prefix.
            Assert.Equal(new[] { "d", "c", "b" }, Names(rows));
            Assert.Equal(new[] { "d", "b" }, Names(_bo.LoadFromAS("vArticoli", new List<EPSSQLExpression> { EPSSQLExpression.EQ("Data", new DateTime(1990, 3, 7)) }, orders)));
            Assert.Equal(new[] { "c", "b" }, Names(_bo.LoadFromAS("vArticoli", new List<EPSSQLExpression> { EPSSQLExpression.BTW("Prezzo", 2, 3) }, orders)));

            rows = _bo.LoadFromAS("vArticoli", new List<EPSSQLExpression> { EPSSQLExpression.EQ("Missing", 1) }, null);
            // An unknown column does not throw; the result is a single row whose RESULT column
            // carries the database error text.
            Assert.Contains("no such column: Missing", (string)Assert.Single(rows)["RESULT"]);
            // A later result set that fails leaves the error alone in the first table.
            DataTable failed = Dao(eDBTipo.SQL_SERVER2012).getQuery().executeSQL("SELECT ART_NOME FROM ARTICOLI; SELECT * FROM Missing", CommandType.Text, eDBTipoRisultato.DATASET).Tables[0];
            Assert.Contains("no such table: Missing", (string)failed.Rows.Cast<DataRow>().Single()["RESULT"]);
        }
    }
}
