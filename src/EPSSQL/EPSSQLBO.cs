/*
 * Gives entity-level load, save and delete calls that each forward to an EPSSQLDAO, adding the
 * collection type the subclass holds, and runs a stored procedure whose filter and sort arrive as
 * SQL text. A subclass must set _DAO and _EPSSQLCollectionType before any call, since every method
 * reads both. LoadFromAS builds a WHERE string and an ORDER BY string from expression and order
 * objects and passes them to the procedure as two quoted literals. It then trims trailing spaces
 * from every string column of the first returned table.
 */
using ZALVATIA.Data.Core.EPSSQL.DBObjects;
using ZALVATIA.Data.Core.EPSSQL.SQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace ZALVATIA.Data.Core.EPSSQL
{
    public abstract class EPSSQLBO
    {
        #region private fields...
        protected EPSSQLDAO _DAO;
        /// <summary>
        /// Passed to every DAO call, where it selects the query and the mapper used, and it is also
        /// the type of the collection that LoadFromAS returns.
        /// </summary>
        protected Type _EPSSQLCollectionType;
        #endregion
        #region EntityMethods...
        public virtual EPSSQLCollection carica()
        {
            // Null for both page values reaches the DAO's nullable paging parameters unchanged.
            return _DAO.carica(_EPSSQLCollectionType, null, null);
        }
        public virtual EPSSQLCollection carica(int PageNumber, int PageSize)
        {
            return _DAO.carica(_EPSSQLCollectionType, PageNumber, PageSize);
        }
        public EPSSQLEntity carica(int ID)
        {
            return _DAO.carica(_EPSSQLCollectionType, ID);
        }
        public EPSSQLCollection carica(IList<EPSSQLExpression> ExpressionsList, IList<EPSSQLOrder> OrdersList, bool DLogica)
        {
            return _DAO.carica(_EPSSQLCollectionType, ExpressionsList, OrdersList, DLogica, null, null);
        }
        public EPSSQLCollection carica(IList<EPSSQLExpression> ExpressionsList, IList<EPSSQLOrder> OrdersList, bool DLogica, int PageNumber, int PageSize)
        {
            return _DAO.carica(_EPSSQLCollectionType, ExpressionsList, OrdersList, DLogica, PageNumber, PageSize);
        }
        public bool salva(EPSSQLEntity Entity)
        {
            return _DAO.salva(_EPSSQLCollectionType, Entity);
        }
        public int salva(EPSSQLCollection List)
        {
            return _DAO.salva(_EPSSQLCollectionType, List);
        }
        public bool cancella(EPSSQLEntity Entity)
        {
            return _DAO.cancella(_EPSSQLCollectionType, Entity);
        }
        public int cancella(EPSSQLCollection List)
        {
            return _DAO.cancella(_EPSSQLCollectionType, List);
        }
        #endregion
        #region API...
        /// <summary>
        /// Attenzione SP deve avere questi parametri per chiamarlo senza errore.
        /// (@Where nvarchar(2000), @OrderBy nvarchar(200)) 
        /// </summary>
        /// <param name="sp"></param>
        /// <param name="Expressions"></param>
        /// <param name="Orders"></param>
        /// <returns></returns>
        public EPSSQLCollection LoadFromAS(string sp, IList<EPSSQLExpression> Expressions, IList<EPSSQLOrder> Orders)
        {
            // Expressions are joined with AND and orders with commas, so two expressions A and B
            // with orders X and Y give the procedure 'A AND B' and 'X, Y'; a null or empty list
            // gives an empty string.
            StringBuilder _Where = new StringBuilder();
            string sep = string.Empty;
            if (Expressions != null && Expressions.Count > 0)
            {
                foreach (EPSSQLExpression expr in Expressions)
                {
                    _Where.Append(string.Format("{0}{1}", sep, expr.getSQLString(eDBTipo.SQL_SERVER2012)));
                    sep = " AND ";
                }
            }
            StringBuilder _Order = new StringBuilder();
            sep = string.Empty;
            if (Orders != null && Orders.Count > 0)
            {
                foreach (EPSSQLOrder order in Orders)
                {
                    _Order.Append(string.Format("{0}{1}", sep, order.getSQL()));
                    sep = ", ";
                }
            }
            // Single quotes are doubled so each string stays a single literal inside the EXEC
            // text, and only the first table of the result is kept.
            DataTable _dt = _DAO.getQuery().executeSQL(string.Format("EXEC {0} '{1}', '{2}'", QuoteProcedureName(sp), _Where.ToString().Replace("'", "''"), _Order.ToString().Replace("'", "''")), CommandType.Text, eDBTipoRisultato.DATASET).Tables[0];
            _Where.Clear();
            _Where = null;
            _Order.Clear();
            _Order = null;
            return new EPSSQLCollection(_EPSSQLCollectionType) { Table = TrimASResults(_dt) };
        }
        private static string QuoteProcedureName(string sp)
        {
            // Each dot-separated part loses one outer bracket pair and its doubled closing
            // brackets before being re-escaped and bracketed, so an already bracketed name is not
            // wrapped twice: dbo.[My]]Proc] becomes [dbo].[My]]Proc], and dbo.Proc becomes
            // [dbo].[Proc].
            if (string.IsNullOrWhiteSpace(sp))
                throw new ArgumentException("Stored procedure name is required.", nameof(sp));
            return string.Join(".", sp.Split('.').Select(part =>
            {
                string name = part.Trim();
                if (name.Length >= 2 && name.StartsWith("[") && name.EndsWith("]"))
                    name = name.Substring(1, name.Length - 2).Replace("]]", "]");
                return "[" + name.Replace("]", "]]") + "]";
            }));
        }
        /// <summary>
        /// Trims trailing whitespace in place on every string-typed column and returns the same
        /// table; a DBNull cell becomes an empty string, since DBNull's ToString returns an empty
        /// string.
        /// </summary>
        private DataTable TrimASResults(DataTable Table)
        {
            IList<DataColumn> stringcols = new List<DataColumn>();
            foreach (DataColumn column in Table.Columns)
            {
                if (column.DataType.Equals(typeof(string)))
                {
                    stringcols.Add(column);
                }
            }
            foreach (DataRow row in Table.Rows)
            {
                foreach (DataColumn stringcol in stringcols)
                {
                    row[stringcol] = row[stringcol].ToString().TrimEnd();
                }
            }
            stringcols = null;
            return Table;
        }
        #endregion

    }
}
