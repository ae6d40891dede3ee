/*
 * Checks the filter and sort text that EFSQLExpression, EFSQLOrder and EPSSQLExpression write for
 * each server type. Every check runs under German culture, so any value formatted with the current
 * culture would show a decimal comma or a dotted date and fail. The expected text shows the shared
 * rules: single quotes inside strings are doubled, decimals use a dot, true and false become 1 and
 * 0, and NE with DBNull becomes IS NOT NULL. Dates are written as
 * CONVERT(DATETIME,'dd/MM/yyyy',103) for SQL Server and as #MM/dd/yyyy# for Access, and date
 * conditions have no enclosing parentheses.
 */
using System;
using System.Globalization;
using Xunit;
using ZALVATIA.Data.Core.EF.SQL;
using ZALVATIA.Data.Core.EPSSQL.SQL;

namespace ZALVATIA.Data.Core.Tests
{
    public class SQLTextTests
    {
        // A culture with a decimal comma and a dot between day, month and year.
        private static void InGermanCulture(Action test)
        {
            // The culture is saved so the finally block can restore it even when an assertion
            // throws; otherwise de-DE would remain on the thread for later tests.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                test();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void EFSQLExpression_and_EFSQLOrder_write_filter_and_order_text() => InGermanCulture(() =>
        {
            // The apostrophe in O'Brien is doubled inside the quoted literal.
            Assert.Equal("(Name = 'O''Brien')", EFSQLExpression.EQ("Name", "O'Brien").getSQLString(eSQLDBServerType.SQL_SERVER2012));
            // LIKE wraps the value in % on both sides, so it matches the text anywhere in the
            // column.
            Assert.Equal("(Name LIKE '%ab%')", EFSQLExpression.LIKE("Name", "ab").getSQLString(eSQLDBServerType.SQL_SERVER2012));
            Assert.Equal("(Qty >= 3)", EFSQLExpression.GE("Qty", 3).getSQLString(eSQLDBServerType.SQL_SERVER2012));
            Assert.Equal("(Pages BETWEEN 100 AND 500)", EFSQLExpression.BTW("Pages", 100, 500).getSQLString(eSQLDBServerType.SQL_SERVER));
            // Under de-DE, 10.5m would print as 10,5 through the current culture; the expected
            // text keeps the dot.
            Assert.Equal("(Fee >= 10.5)", EFSQLExpression.GE("Fee", 10.5m).getSQLString(eSQLDBServerType.SQL_SERVER));
            Assert.Equal("(Name BETWEEN 'a' AND 'c')", EFSQLExpression.BTW("Name", "a", "c").getSQLString(eSQLDBServerType.SQL_SERVER));
            // NE with true compares the column against 1.
            Assert.Equal("(Active <> 1)", EFSQLExpression.NE("Active", true).getSQLString(eSQLDBServerType.SQL_SERVER2012));
            Assert.Equal("(Note IS NOT NULL)", EFSQLExpression.NE("Note", DBNull.Value).getSQLString(eSQLDBServerType.SQL_SERVER2012));
            // 2 January 2024 becomes '02/01/2024', day first, matching style 103.
            Assert.Equal("Day = CONVERT(DATETIME,'02/01/2024',103)", EFSQLExpression.EQ("Day", new DateTime(2024, 1, 2)).getSQLString(eSQLDBServerType.SQL_SERVER2012));
            // Access reads the same date month first, as #01/02/2024#.
            Assert.Equal("Day > #01/02/2024#", EFSQLExpression.GT("Day", new DateTime(2024, 1, 2)).getSQLString(eSQLDBServerType.MS_ACCESS));
            Assert.Equal("Day < CONVERT(DATETIME,'02/01/2024',103)", EFSQLExpression.LT("Day", new DateTime(2024, 1, 2)).getSQLString(eSQLDBServerType.SQL_SERVER));
            // Both bounds of a date BETWEEN use the server's date form: 2 and 31 January become
            // #01/02/2024# and #01/31/2024#.
            Assert.Equal("Day BETWEEN #01/02/2024# AND #01/31/2024#", EFSQLExpression.BTW("Day", new DateTime(2024, 1, 2), new DateTime(2024, 1, 31)).getSQLString(eSQLDBServerType.MS_ACCESS));
            Assert.Equal("Day BETWEEN CONVERT(DATETIME,'02/01/2024',103) AND CONVERT(DATETIME,'31/01/2024',103)", EFSQLExpression.BTW("Day", new DateTime(2024, 1, 2), new DateTime(2024, 1, 31)).getSQLString(eSQLDBServerType.SQL_SERVER2012));
            // Order text is the column followed by the direction keyword.
            Assert.Equal("Name DESC", EFSQLOrder.Order("Name", EFSQLOrder.eOrderType.DESC).getSQL());
        });

        [Fact]
        public void EPSSQLExpression_writes_filter_text_without_a_mapper() => InGermanCulture(() =>
        {
            // EPSSQLExpression, selected by eDBTipo instead of eSQLDBServerType, must write the
            // same text as the EF classes for the same inputs.
            Assert.Equal("(Name = 'O''Brien')", EPSSQLExpression.EQ("Name", "O'Brien").getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(Name LIKE '%ab%')", EPSSQLExpression.LIKE("Name", "ab").getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(Name > 'b')", EPSSQLExpression.GT("Name", "b").getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(Name BETWEEN 'a' AND 'c')", EPSSQLExpression.BTW("Name", "a", "c").getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(Qty < 3)", EPSSQLExpression.LT("Qty", 3).getSQLString(eDBTipo.SQL_SERVER2012));
            // An int lower bound and a decimal upper bound are each written in invariant form: 5
            // and 10.5.
            Assert.Equal("(Fee BETWEEN 5 AND 10.5)", EPSSQLExpression.BTW("Fee", 5, 10.5m).getSQLString(eDBTipo.SQL_SERVER2012));
            // false is written as 0.
            Assert.Equal("(Active = 0)", EPSSQLExpression.EQ("Active", false).getSQLString(eDBTipo.SQL_SERVER2012));
            Assert.Equal("(Note IS NOT NULL)", EPSSQLExpression.NE("Note", DBNull.Value).getSQLString(eDBTipo.SQL_SERVER2012));
            // 7 March 1990 becomes '07/03/1990' for SQL Server.
            Assert.Equal("Born = CONVERT(DATETIME,'07/03/1990',103)", EPSSQLExpression.EQ("Born", new DateTime(1990, 3, 7)).getSQLString(eDBTipo.SQL_SERVER2012));
            // SQL_SERVER2016 writes dates the same way as SQL_SERVER2012.
            Assert.Equal("Born >= CONVERT(DATETIME,'07/03/1990',103)", EPSSQLExpression.GE("Born", new DateTime(1990, 3, 7)).getSQLString(eDBTipo.SQL_SERVER2016));
            Assert.Equal("Day < #01/02/2024#", EPSSQLExpression.LT("Day", new DateTime(2024, 1, 2)).getSQLString(eDBTipo.MS_ACCESS));
            Assert.Equal("Day < CONVERT(DATETIME,'02/01/2024',103)", EPSSQLExpression.LT("Day", new DateTime(2024, 1, 2)).getSQLString(eDBTipo.SQL_SERVER2012));
            // Both bounds of a SQL Server date BETWEEN are wrapped in CONVERT: '02/01/2024' and
            // '31/01/2024'.
            Assert.Equal("Day BETWEEN CONVERT(DATETIME,'02/01/2024',103) AND CONVERT(DATETIME,'31/01/2024',103)", EPSSQLExpression.BTW("Day", new DateTime(2024, 1, 2), new DateTime(2024, 1, 31)).getSQLString(eDBTipo.SQL_SERVER2012));
        });
    }
}
