/*
 * Builds SQL condition and sort fragments as plain text. A static factory fixes an operator, a
 * column name and one or two values in private fields. getSQLString then picks the operator text
 * and formats the values by their runtime type and by the target server, whose date literal syntax
 * differs between Access and SQL Server. EFSQLOrder does the same for one sort column and its
 * direction. The column name is written as given, so it must already be valid for the target
 * database.
 */
using System;
using System.Data;
using System.Globalization;

namespace ZALVATIA.Data.Core.EF.SQL
{
    /// <summary>
    /// Selects date literal syntax in getSQLString: Access uses #MM/dd/yyyy#, and both SQL Server
    /// values use CONVERT with style 103.
    /// </summary>
    public enum eSQLDBServerType 
    { 
        MS_ACCESS = 0, 
        SQL_SERVER = 1, 
        SQL_SERVER2012 = 2 
    }
    
    public class EFSQLExpression
    {
        /// <summary>
        /// The operator chosen by the factory; BTW is the only one that reads the second value.
        /// </summary>
        private enum eSQLStatement
        {
            EQ = 0,
            NE = 1,
            LE = 2,
            LT = 3,
            GE = 4,
            GT = 5,
            LIKE = 6,
            BTW = 7
        }

        public EFSQLExpression() { }

        private eSQLStatement _Statement;
        private string _PropertyName;
        private object _PropertyValue1;
        private object _PropertyValue2;

        private IDbDataParameter _p1;
        private IDbDataParameter _p2;

        #region "Factory"

        /// <summary>
        /// Each factory returns a fresh instance and the fields are private, so an expression
        /// cannot change after creation. Calling the public constructor directly leaves EQ with
        /// null values, and getSQLString then throws.
        /// </summary>
        public static EFSQLExpression EQ(string PropertyName, object Value)
        {
            return new EFSQLExpression()
            {
                _Statement = EFSQLExpression.eSQLStatement.EQ,
                _PropertyName = PropertyName,
                _PropertyValue1 = Value
            };
        }

        public static EFSQLExpression NE(string PropertyName, object Value)
        {
            return new EFSQLExpression()
            {
                _Statement = EFSQLExpression.eSQLStatement.NE,
                _PropertyName = PropertyName,
                _PropertyValue1 = Value
            };
        }

        public static EFSQLExpression LE(string PropertyName, object Value)
        {
            return new EFSQLExpression()
            {
                _Statement = EFSQLExpression.eSQLStatement.LE,
                _PropertyName = PropertyName,
                _PropertyValue1 = Value
            };
        }

        public static EFSQLExpression LT(string PropertyName, object Value)
        {
            return new EFSQLExpression()
            {
                _Statement = EFSQLExpression.eSQLStatement.LT,
                _PropertyName = PropertyName,
                _PropertyValue1 = Value
            };
        }

        public static EFSQLExpression GE(string PropertyName, object Value)
        {
            return new EFSQLExpression()
            {
                _Statement = EFSQLExpression.eSQLStatement.GE,
                _PropertyName = PropertyName,
                _PropertyValue1 = Value
            };
        }

        public static EFSQLExpression GT(string PropertyName, object Value)
        {
            return new EFSQLExpression()
            {
                _Statement = EFSQLExpression.eSQLStatement.GT,
                _PropertyName = PropertyName,
                _PropertyValue1 = Value
            };
        }

        public static EFSQLExpression LIKE(string PropertyName, object Value)
        {
            return new EFSQLExpression()
            {
                _Statement = EFSQLExpression.eSQLStatement.LIKE,
                _PropertyName = PropertyName,
                _PropertyValue1 = Value
            };
        }

        public static EFSQLExpression BTW(string PropertyName, object Value1, object Value2)
        {
            return new EFSQLExpression()
            {
                _Statement = EFSQLExpression.eSQLStatement.BTW,
                _PropertyName = PropertyName,
                _PropertyValue1 = Value1,
                _PropertyValue2 = Value2
            };
        }

        #endregion "Factory"

        /// <summary>
        /// Works in two steps: the operator text from _Statement, then value formatting by the
        /// runtime type name of the first value. Types not listed, such as Double or Guid, yield an
        /// empty string. A null first value throws at GetType, so NULL tests need DBNull.Value.
        /// </summary>
        public string getSQLString(eSQLDBServerType dbservertype)
        {
            string strret = "";
            string op = "";

            switch (this._Statement)
            {
                case eSQLStatement.EQ:
                    op = " = ";
                    break;
                case eSQLStatement.NE:
                    op = " <> ";
                    break;
                case eSQLStatement.LE:
                    op = " <= ";
                    break;
                case eSQLStatement.LT:
                    op = " < ";
                    break;
                case eSQLStatement.GE:
                    op = " >= ";
                    break;
                case eSQLStatement.GT:
                    op = " > ";
                    break;
                case eSQLStatement.LIKE:
                    op = " LIKE ";
                    break;
                case eSQLStatement.BTW:
                    op = " BETWEEN ";
                    break;
            }

            switch (this._PropertyValue1.GetType().Name)
            {
                // Integers and decimals are written unquoted in invariant culture: EQ("Qty", 5)
                // gives "(Qty = 5)" and BTW("Price", 1.5m, 3m) gives "(Price BETWEEN 1.5 AND 3)".
                // For other operators the format has no fourth placeholder, so the second value is
                // ignored.
                case "Byte":
                case "Int16":
                case "Int32":
                case "Int64":
                case "Decimal":
                    strret = string.Format(CultureInfo.InvariantCulture, this._Statement == eSQLStatement.BTW ? "({0}{1}{2} AND {3})" : "({0}{1}{2})", this._PropertyName, op, this._PropertyValue1, this._PropertyValue2);
                    break;
                case "Boolean":
                    // Booleans become 1 or 0, so EQ("Active", true) gives "(Active = 1)".
                    strret = string.Format("({0}{1}{2})", this._PropertyName, op, (bool)this._PropertyValue1 ? 1 : 0);
                    break;
                case "String":
                    // Strings are quoted with every single quote doubled. LIKE wraps the value in
                    // % on both sides, so LIKE("Code", "a'b") gives "(Code LIKE '%a''b%')".
                    switch (this._Statement)
                    {
                        case eSQLStatement.LIKE:
                            strret = string.Format("({0}{1}'%{2}%')", this._PropertyName, op, this._PropertyValue1.ToString().Replace("'", "''"));
                            break;
                        case eSQLStatement.BTW:
                            strret = string.Format("({0}{1}'{2}' AND '{3}')", this._PropertyName, op, this._PropertyValue1.ToString().Replace("'", "''"), this._PropertyValue2.ToString().Replace("'", "''"));
                            break;
                        default:
                            strret = string.Format("({0}{1}'{2}')", this._PropertyName, op, this._PropertyValue1.ToString().Replace("'", "''"));
                            break;
                    }
                    break;
                case "DateTime":
                    // Only the date part is written and the time of day is dropped. SQL Server
                    // gets dd/MM/yyyy parsed with style 103, and Access gets MM/dd/yyyy between
                    // hashes. These fragments have no enclosing parentheses.
                    switch (this._Statement)
                    {
                        case eSQLStatement.EQ:
                        case eSQLStatement.NE:
                        case eSQLStatement.LE:
                        case eSQLStatement.GE:
                        case eSQLStatement.GT:
                            switch (dbservertype)
                            {
                                case eSQLDBServerType.MS_ACCESS:
                                    strret = string.Format("{0}{1}#{2}#", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1));
                                    break;
                                case eSQLDBServerType.SQL_SERVER:
                                case eSQLDBServerType.SQL_SERVER2012:
                                    strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103)", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1));
                                    break;
                            }
                            break;
                        // LT sits in its own branch but builds the same text as the other
                        // comparisons.
                        case eSQLStatement.LT:
                            switch (dbservertype)
                            {
                                case eSQLDBServerType.MS_ACCESS:
                                    strret = string.Format("{0}{1}#{2}#", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1));
                                    break;
                                case eSQLDBServerType.SQL_SERVER:
                                case eSQLDBServerType.SQL_SERVER2012:
                                    strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103)", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1));
                                    break;
                            }
                            break;
                        // BETWEEN formats both values the same way and joins them with AND.
                        case eSQLStatement.BTW:
                            switch (dbservertype)
                            {
                                case eSQLDBServerType.MS_ACCESS:
                                    strret = string.Format("{0}{1}#{2}# AND #{3}#", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1), string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue2));
                                    break;
                                case eSQLDBServerType.SQL_SERVER:
                                case eSQLDBServerType.SQL_SERVER2012:
                                    strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103) AND CONVERT(DATETIME,'{3}',103)", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1), string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue2));
                                    break;
                            }
                            break;
                    }
                    break;
                // DBNull renders IS NULL for EQ and IS NOT NULL for every other operator; the EQ
                // case leaves two spaces, as in "(Col IS  NULL)".
                case "DBNull":
                    strret = string.Format("({0} IS {1} NULL)", this._PropertyName, this._Statement.Equals(eSQLStatement.EQ) ? "" : "NOT");
                    break;
            }
            return strret;
        }
    }

    /// <summary>
    /// Holds one sort column and its direction; it can only be built through Order, since the
    /// fields are private.
    /// </summary>
    public class EFSQLOrder
    {
        public enum eOrderType
        {
            ASC = 0,
            DESC = 1
        }

        string _PropertyName;
        eOrderType _OrderType;

        public static EFSQLOrder Order(string PropertyName, eOrderType OrderType)
        {
            return new EFSQLOrder()
            {
                _PropertyName = PropertyName,
                _OrderType = OrderType
            };
        }
        
        public string getSQL()
        {
            // Order("Name", eOrderType.DESC).getSQL() gives "Name DESC".
            return string.Format("{0} {1}", _PropertyName, _OrderType == eOrderType.ASC ? "ASC" : "DESC");
        }
    }
}
