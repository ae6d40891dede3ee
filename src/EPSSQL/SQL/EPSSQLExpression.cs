/*
 * Builds one WHERE-clause condition on a single property (a comparison, LIKE or BETWEEN) and
 * renders it as SQL text, either with literal values inlined or with parameter placeholders. The
 * static factories record the operator, the property name and one or two values. Each renderer
 * picks a text form from a type: the value's runtime type, or, when a mapper is given, the type of
 * the mapper field whose Alias matches the property name. For the parameterised form,
 * createSQLParameters must run first on the command, because getParamSQLString reads the parameter
 * names it stores in _p1 and _p2.
 */
namespace ZALVATIA.Data.Core.EPSSQL.SQL
{
    using ZALVATIA.Data.Core.EPSSQL.DBObjects;
    using System;
    using System.Data;
    using System.Globalization;

    public class EPSSQLExpression
    {
        /// <summary>
        /// Operator chosen by the factory method; every renderer maps it to the same SQL operator
        /// text.
        /// </summary>
        private EPSSQLExpression.eSQLStatement _Statement;
        /// <summary>
        /// Property name as the caller gave it; a mapper turns it into a column or alias, and for
        /// typed lookups it must equal some mapper field's Alias.
        /// </summary>
        private string _PropertyName;
        private object _PropertyValue1;
        /// <summary>
        /// Set only by BTW; for every other operator it stays null and the renderers ignore it.
        /// </summary>
        private object _PropertyValue2;
        /// <summary>
        /// Parameters created by createSQLParameters; _p2 stays null unless the operator is BTW,
        /// and getParamSQLString reads the names of both.
        /// </summary>
        private IDbDataParameter _p1;
        private IDbDataParameter _p2;

        /// <summary>
        /// Each factory returns a new, independent instance; pass DBNull.Value as the value to get
        /// an IS NULL test with EQ, or an IS NOT NULL test with any other operator.
        /// </summary>
        public static EPSSQLExpression EQ(string PropertyName, object Value)
        {
            EPSSQLExpression eSQLExpression = new EPSSQLExpression();
            eSQLExpression._Statement = EPSSQLExpression.eSQLStatement.EQ;
            eSQLExpression._PropertyName = PropertyName;
            eSQLExpression._PropertyValue1 = Value;
            return eSQLExpression;
        }

        public static EPSSQLExpression NE(string PropertyName, object Value)
        {
            EPSSQLExpression eSQLExpression = new EPSSQLExpression();
            eSQLExpression._Statement = EPSSQLExpression.eSQLStatement.NE;
            eSQLExpression._PropertyName = PropertyName;
            eSQLExpression._PropertyValue1 = Value;
            return eSQLExpression;
        }

        public static EPSSQLExpression LE(string PropertyName, object Value)
        {
            EPSSQLExpression eSQLExpression = new EPSSQLExpression();
            eSQLExpression._Statement = EPSSQLExpression.eSQLStatement.LE;
            eSQLExpression._PropertyName = PropertyName;
            eSQLExpression._PropertyValue1 = Value;
            return eSQLExpression;
        }

        public static EPSSQLExpression LT(string PropertyName, object Value)
        {
            EPSSQLExpression eSQLExpression = new EPSSQLExpression();
            eSQLExpression._Statement = EPSSQLExpression.eSQLStatement.LT;
            eSQLExpression._PropertyName = PropertyName;
            eSQLExpression._PropertyValue1 = Value;
            return eSQLExpression;
        }

        public static EPSSQLExpression GE(string PropertyName, object Value)
        {
            EPSSQLExpression eSQLExpression = new EPSSQLExpression();
            eSQLExpression._Statement = EPSSQLExpression.eSQLStatement.GE;
            eSQLExpression._PropertyName = PropertyName;
            eSQLExpression._PropertyValue1 = Value;
            return eSQLExpression;
        }

        public static EPSSQLExpression GT(string PropertyName, object Value)
        {
            EPSSQLExpression eSQLExpression = new EPSSQLExpression();
            eSQLExpression._Statement = EPSSQLExpression.eSQLStatement.GT;
            eSQLExpression._PropertyName = PropertyName;
            eSQLExpression._PropertyValue1 = Value;
            return eSQLExpression;
        }

        /// <summary>
        /// The renderers wrap LIKE values as %value%, so callers pass the bare text to get a
        /// contains match.
        /// </summary>
        public static EPSSQLExpression LIKE(string PropertyName, object Value)
        {
            EPSSQLExpression eSQLExpression = new EPSSQLExpression();
            eSQLExpression._Statement = EPSSQLExpression.eSQLStatement.LIKE;
            eSQLExpression._PropertyName = PropertyName;
            eSQLExpression._PropertyValue1 = Value;
            return eSQLExpression;
        }

        /// <summary>
        /// Values are emitted in the order given, as BETWEEN Value1 AND Value2, which SQL treats as
        /// inclusive at both ends.
        /// </summary>
        public static EPSSQLExpression BTW(string PropertyName, object Value1, object Value2)
        {
            EPSSQLExpression eSQLExpression = new EPSSQLExpression();
            eSQLExpression._Statement = EPSSQLExpression.eSQLStatement.BTW;
            eSQLExpression._PropertyName = PropertyName;
            eSQLExpression._PropertyValue1 = Value1;
            eSQLExpression._PropertyValue2 = Value2;
            return eSQLExpression;
        }

        /// <summary>
        /// Predicate for Fields.Find: matches the mapper field whose Alias equals the stored
        /// property name, using ordinal, case-sensitive string equality.
        /// </summary>
        private bool predicateMapperField(EPSSQLMapperField Field)
        {
            if (Field.Alias == this._PropertyName)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Renders the condition with literal values inlined, mapping the property to its SQL
        /// column through the mapper when one is given. A type name not handled below, or a
        /// DateTime with a DBTipo other than the SQL Server or Access members, leaves the result
        /// empty.
        /// </summary>
        internal string getSQLString(EPSSQLMapper Mapper, eDBTipo DBTipo)
        {
            string strret = "";
            string op = "";
            switch (this._Statement)
            {
                case EPSSQLExpression.eSQLStatement.EQ:
                    op = " = ";
                    break;
                case EPSSQLExpression.eSQLStatement.NE:
                    op = " <> ";
                    break;
                case EPSSQLExpression.eSQLStatement.LE:
                    op = " <= ";
                    break;
                case EPSSQLExpression.eSQLStatement.LT:
                    op = " < ";
                    break;
                case EPSSQLExpression.eSQLStatement.GE:
                    op = " >= ";
                    break;
                case EPSSQLExpression.eSQLStatement.GT:
                    op = " > ";
                    break;
                case EPSSQLExpression.eSQLStatement.LIKE:
                    op = " LIKE ";
                    break;
                case EPSSQLExpression.eSQLStatement.BTW:
                    op = " BETWEEN ";
                    break;
            }
            string column = Mapper == null ? this._PropertyName : Mapper.nameAsSQLColumn(this._PropertyName);
            // A DBNull value is always classified by its own type so that it reaches the DBNull
            // case. Otherwise the mapper's field type takes precedence over the value's runtime
            // type; for example, a string "5" for an Int32 field renders unquoted as (col = 5).
            // With no mapper, a plain null value throws at GetType.
            switch ((Mapper == null || this._PropertyValue1 == DBNull.Value ? this._PropertyValue1.GetType() : Mapper.Fields.Find(this.predicateMapperField).Type).Name)
            {
                case "Boolean":
                    // Booleans are written as 1 or 0, and the cast requires the stored value to be
                    // an actual bool.
                    strret = string.Format("({0}{1}{2})", column, op, (bool)this._PropertyValue1 ? 1 : 0);
                    break;
                case "DateTime":
                    // Only the date part is kept. SQL Server gets a dd/MM/yyyy string converted
                    // with style 103, and Access gets a #MM/dd/yyyy# literal, each formatted with
                    // the invariant culture.
                    switch (this._Statement)
                    {
                        case EPSSQLExpression.eSQLStatement.EQ:
                        case EPSSQLExpression.eSQLStatement.NE:
                        case EPSSQLExpression.eSQLStatement.LE:
                        case EPSSQLExpression.eSQLStatement.GE:
                        case EPSSQLExpression.eSQLStatement.GT:
                            switch (DBTipo)
                            {
                                case eDBTipo.SQL_SERVER:
                                case eDBTipo.SQL_SERVER2012:
                                case eDBTipo.SQL_SERVER2016:
                                    strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103)", column, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1));
                                    break;
                                case eDBTipo.MS_ACCESS:
                                    strret = string.Format("{0}{1}#{2}#", column, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1));
                                    break;
                            }
                            break;
                        // LT produces the same two formats as the other comparisons, chosen here
                        // with if/else instead of the inner switch.
                        case EPSSQLExpression.eSQLStatement.LT:
                            if (DBTipo == eDBTipo.MS_ACCESS)
                            {
                                strret = string.Format("{0}{1}#{2}#", column, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1));
                            }
                            else if (DBTipo == eDBTipo.SQL_SERVER || DBTipo == eDBTipo.SQL_SERVER2012 || DBTipo == eDBTipo.SQL_SERVER2016)
                                strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103)", column, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1));
                            break;
                        // Both bounds use the same per-database date format and are joined with
                        // AND.
                        case EPSSQLExpression.eSQLStatement.BTW:
                            if (DBTipo == eDBTipo.MS_ACCESS)
                            {
                                strret = string.Format("{0}{1}#{2}# AND #{3}#", column, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1), string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue2));
                            }
                            else if (DBTipo == eDBTipo.SQL_SERVER || DBTipo == eDBTipo.SQL_SERVER2012 || DBTipo == eDBTipo.SQL_SERVER2016)
                                strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103) AND CONVERT(DATETIME,'{3}',103)", column, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1), string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue2));

                            break;
                    }
                    break;
                case "DBNull":
                    // EQ yields IS NULL; every other operator, LIKE and BTW included, yields IS
                    // NOT NULL.
                    strret = string.Format("({0} IS {1} NULL)", column, this._Statement.Equals(EPSSQLExpression.eSQLStatement.EQ) ? "" : "NOT");
                    break;
                case "Byte":
                case "Decimal":
                case "Int16":
                case "Int32":
                case "Int64":
                    // Numbers are formatted with the invariant culture, so decimals use a dot. The
                    // fourth argument is read only by the BETWEEN pattern; for example, BTW on Qty
                    // with 1 and 10 gives (Qty BETWEEN 1 AND 10).
                    strret = string.Format(CultureInfo.InvariantCulture, this._Statement == EPSSQLExpression.eSQLStatement.BTW ? "({0}{1}{2} AND {3})" : "({0}{1}{2})", column, op, this._PropertyValue1, this._PropertyValue2);
                    break;
                case "String":
                    switch (this._Statement)
                    {
                        case EPSSQLExpression.eSQLStatement.EQ:
                        case EPSSQLExpression.eSQLStatement.NE:
                        case EPSSQLExpression.eSQLStatement.LE:
                        case EPSSQLExpression.eSQLStatement.LT:
                        case EPSSQLExpression.eSQLStatement.GE:
                        case EPSSQLExpression.eSQLStatement.GT:
                            // Single quotes are doubled so the literal stays intact; for example,
                            // O'Neil becomes 'O''Neil'.
                            strret = string.Format("({0}{1}'{2}')", column, op, Convert.ToString(this._PropertyValue1).Replace("'", "''"));
                            break;

                        case EPSSQLExpression.eSQLStatement.LIKE:
                            // The escaped text is wrapped in % on both sides, which gives a
                            // contains match.
                            strret = string.Format("({0}{1}'%{2}%')", column, op, Convert.ToString(this._PropertyValue1).Replace("'", "''"));
                            break;

                        case EPSSQLExpression.eSQLStatement.BTW:
                            strret = string.Format("({0}{1}'{2}' AND '{3}')", column, op, Convert.ToString(this._PropertyValue1).Replace("'", "''"), Convert.ToString(this._PropertyValue2).Replace("'", "''"));
                            break;
                    }
                    break;
            }
            return strret;
        }

        /// <summary>
        /// Same rendering as the internal overload, but without a mapper: the stored property name
        /// is used verbatim as the column, and the value's runtime type alone selects the format.
        /// </summary>
        public string getSQLString(eDBTipo DBTipo)
        {
            string strret = "";
            string op = "";
            switch (this._Statement)
            {
                case EPSSQLExpression.eSQLStatement.EQ:
                    op = " = ";
                    break;
                case EPSSQLExpression.eSQLStatement.NE:
                    op = " <> ";
                    break;
                case EPSSQLExpression.eSQLStatement.LE:
                    op = " <= ";
                    break;
                case EPSSQLExpression.eSQLStatement.LT:
                    op = " < ";
                    break;
                case EPSSQLExpression.eSQLStatement.GE:
                    op = " >= ";
                    break;
                case EPSSQLExpression.eSQLStatement.GT:
                    op = " > ";
                    break;
                case EPSSQLExpression.eSQLStatement.LIKE:
                    op = " LIKE ";
                    break;
                case EPSSQLExpression.eSQLStatement.BTW:
                    op = " BETWEEN ";
                    break;
            }
            // With no mapper, a null value throws here, while a DBNull value reaches the DBNull
            // case through its own type.
            switch (this._PropertyValue1.GetType().Name)
            {
                case "Boolean":
                    strret = string.Format("({0}{1}{2})", this._PropertyName, op, (bool)this._PropertyValue1 ? 1 : 0);
                    break;
                case "DateTime":
                    switch (this._Statement)
                    {
                        case EPSSQLExpression.eSQLStatement.EQ:
                        case EPSSQLExpression.eSQLStatement.NE:
                        case EPSSQLExpression.eSQLStatement.LE:
                        case EPSSQLExpression.eSQLStatement.GE:
                        case EPSSQLExpression.eSQLStatement.GT:
                            switch (DBTipo)
                            {
                                case eDBTipo.SQL_SERVER:
                                case eDBTipo.SQL_SERVER2012:
                                case eDBTipo.SQL_SERVER2016:
                                    strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103)", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1));
                                    break;
                                case eDBTipo.MS_ACCESS:
                                    strret = string.Format("{0}{1}#{2}#", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1));
                                    break;
                            }
                            break;
                        case EPSSQLExpression.eSQLStatement.LT:
                            if (DBTipo == eDBTipo.MS_ACCESS)
                            {
                                strret = string.Format("{0}{1}#{2}#", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1));
                            }
                            else if (DBTipo == eDBTipo.SQL_SERVER || DBTipo == eDBTipo.SQL_SERVER2012 || DBTipo == eDBTipo.SQL_SERVER2016)
                                strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103)", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1));

                            break;
                        case EPSSQLExpression.eSQLStatement.BTW:
                            if (DBTipo == eDBTipo.MS_ACCESS)
                            {
                                strret = string.Format("{0}{1}#{2}# AND #{3}#", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue1), string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy}", this._PropertyValue2));
                            }
                            else if (DBTipo == eDBTipo.SQL_SERVER || DBTipo == eDBTipo.SQL_SERVER2012 || DBTipo == eDBTipo.SQL_SERVER2016)
                                strret = string.Format("{0}{1}CONVERT(DATETIME,'{2}',103) AND CONVERT(DATETIME,'{3}',103)", this._PropertyName, op, string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue1), string.Format(CultureInfo.InvariantCulture, "{0:dd/MM/yyyy}", this._PropertyValue2));

                            break;
                    }
                    break;
                case "DBNull":
                    strret = string.Format("({0} IS {1} NULL)", this._PropertyName, this._Statement.Equals(EPSSQLExpression.eSQLStatement.EQ) ? "" : "NOT");
                    break;
                case "Byte":
                case "Decimal":
                case "Int16":
                case "Int32":
                case "Int64":
                    strret = string.Format(CultureInfo.InvariantCulture, this._Statement == EPSSQLExpression.eSQLStatement.BTW ? "({0}{1}{2} AND {3})" : "({0}{1}{2})", this._PropertyName, op, this._PropertyValue1, this._PropertyValue2);
                    break;
                case "String":
                    switch (this._Statement)
                    {
                        case EPSSQLExpression.eSQLStatement.EQ:
                        case EPSSQLExpression.eSQLStatement.NE:
                        case EPSSQLExpression.eSQLStatement.LE:
                        case EPSSQLExpression.eSQLStatement.LT:
                        case EPSSQLExpression.eSQLStatement.GE:
                        case EPSSQLExpression.eSQLStatement.GT:
                            strret = string.Format("({0}{1}'{2}')", this._PropertyName, op, Convert.ToString(this._PropertyValue1).Replace("'", "''"));
                            break;

                        case EPSSQLExpression.eSQLStatement.LIKE:
                            strret = string.Format("({0}{1}'%{2}%')", this._PropertyName, op, Convert.ToString(this._PropertyValue1).Replace("'", "''"));
                            break;

                        case EPSSQLExpression.eSQLStatement.BTW:
                            strret = string.Format("({0}{1}'{2}' AND '{3}')", this._PropertyName, op, Convert.ToString(this._PropertyValue1).Replace("'", "''"), Convert.ToString(this._PropertyValue2).Replace("'", "''"));
                            break;
                    }
                    break;
            }
            return strret;
        }

        /// <summary>
        /// Adds the parameter or parameters for this condition to cmd and keeps them in _p1 and
        /// _p2. A DBNull value adds nothing, which matches the IS NULL text produced by
        /// getParamSQLString. Names are made unique within the command by a numeric suffix from 1
        /// to 5.
        /// </summary>
        internal void createSQLParameters(EPSSQLMapper Mapper, IDbCommand cmd)
        {
            if (this._PropertyValue1 != DBNull.Value)
            {
                string paramName = Mapper == null ? this._PropertyName : Mapper.nameAsSQLColumnAlias(this._PropertyName);
                Type type = Mapper == null ? this._PropertyValue1.GetType() : Mapper.Fields.Find(this.predicateMapperField).Type;
                this._p1 = cmd.CreateParameter();
                this._p2 = null;
                // Takes the first index whose plain name and BETWEEN name are both unused. For
                // example, if @Price_1 already exists, paramName becomes @Price_2. If all five
                // indexes are taken, paramName stays as the unprefixed alias.
                for (int index = 1; index <= 5; ++index)
                {
                    if (!cmd.Parameters.Contains(string.Format("@{0}_{1}", paramName, index)) && !cmd.Parameters.Contains(string.Format("@@{0}_{1}_FROM", paramName, index)))
                    {
                        paramName = string.Format("@{0}_{1}", paramName, index);
                        break;
                    }
                }
                // paramName already starts with @, so BETWEEN names come out as @@Price_1_FROM and
                // @@Price_1_TO, the same form the loop above checks for.
                if (this._Statement == EPSSQLExpression.eSQLStatement.BTW)
                    this._p1.ParameterName = string.Format("@{0}_{1}", paramName, "FROM");
                else
                    this._p1.ParameterName = string.Format("{0}", paramName);
                // The DbType comes from the mapper field type or from the value's runtime type;
                // any other type name leaves the DbType at the provider's default.
                switch (type.Name)
                {
                    case "Boolean":
                        this._p1.DbType = DbType.Boolean;
                        this._p1.Size = 1;
                        break;
                    case "DateTime":
                        this._p1.DbType = DbType.DateTime;
                        // The value is re-parsed from its string form and stored back into
                        // _PropertyValue1, so any later inline rendering sees a DateTime.
                        this._PropertyValue1 = DateTime.Parse(this._PropertyValue1.ToString());
                        break;
                    case "Decimal":
                        this._p1.DbType = DbType.Decimal;
                        break;
                    case "Int16":
                        this._p1.DbType = DbType.Int16;
                        this._p1.Size = 2;
                        break;
                    case "Int32":
                        this._p1.DbType = DbType.Int32;
                        this._p1.Size = 4;
                        break;
                    case "Int64":
                        this._p1.DbType = DbType.Int64;
                        this._p1.Size = 8;
                        break;
                    case "String":
                        this._p1.DbType = DbType.String;
                        break;
                }
                this._p1.Value = this._PropertyValue1;
                cmd.Parameters.Add(this._p1);

                // The upper bound reuses the lower bound's DbType and Size and takes
                // _PropertyValue2 as given.
                if (this._Statement == EPSSQLExpression.eSQLStatement.BTW)
                {
                    this._p2 = cmd.CreateParameter();
                    this._p2.ParameterName = string.Format("@{0}_{1}", paramName, "TO");
                    this._p2.DbType = this._p1.DbType;
                    this._p2.Size = this._p1.Size;
                    this._p2.Value = this._PropertyValue2;
                    cmd.Parameters.Add(this._p2);
                }
            }
        }

        /// <summary>
        /// Renders the condition with placeholders. createSQLParameters must have run first with
        /// the same mapper, because this method reads _p1 and, for BTW, _p2.
        /// </summary>
        internal string getParamSQLString(EPSSQLMapper Mapper)
        {
            string strret = "";
            string op = "";
            switch (this._Statement)
            {
                case EPSSQLExpression.eSQLStatement.EQ:
                    op = " = ";
                    break;
                case EPSSQLExpression.eSQLStatement.NE:
                    op = " <> ";
                    break;
                case EPSSQLExpression.eSQLStatement.LE:
                    op = " <= ";
                    break;
                case EPSSQLExpression.eSQLStatement.LT:
                    op = " < ";
                    break;
                case EPSSQLExpression.eSQLStatement.GE:
                    op = " >= ";
                    break;
                case EPSSQLExpression.eSQLStatement.GT:
                    op = " > ";
                    break;
                case EPSSQLExpression.eSQLStatement.LIKE:
                    op = " LIKE ";
                    break;
                case EPSSQLExpression.eSQLStatement.BTW:
                    op = " BETWEEN ";
                    break;
            }
            string column = Mapper == null ? this._PropertyName : Mapper.nameAsSQLColumn(this._PropertyName);
            // The type is resolved the same way as in createSQLParameters, so both methods choose
            // the same case for a given field.
            Type type = Mapper == null ? this._PropertyValue1.GetType() : Mapper.Fields.Find(this.predicateMapperField).Type;
            if (this._PropertyValue1 != DBNull.Value)
            {
                switch (type.Name)
                {
                    case "Boolean":
                        strret = string.Format("({0}{1}{2})", column, op, this._p1.ParameterName);
                        break;
                    case "Byte":
                    case "DateTime":
                    case "Decimal":
                    case "Int16":
                    case "Int32":
                    case "Int64":
                        switch (this._Statement)
                        {
                            case EPSSQLExpression.eSQLStatement.EQ:
                            case EPSSQLExpression.eSQLStatement.NE:
                            case EPSSQLExpression.eSQLStatement.LE:
                            case EPSSQLExpression.eSQLStatement.LT:
                            case EPSSQLExpression.eSQLStatement.GE:
                            case EPSSQLExpression.eSQLStatement.GT:
                                strret = string.Format("({0}{1}{2})", column, op, this._p1.ParameterName);
                                break;

                            case EPSSQLExpression.eSQLStatement.BTW:
                                // Without a mapper this emits, for example, (Price BETWEEN
                                // @@Price_1_FROM AND @@Price_1_TO).
                                strret = string.Format("({0}{1}{2} AND {3})", column, op, this._p1.ParameterName, this._p2.ParameterName);
                                break;
                        }
                        break;
                    case "String":
                        switch (this._Statement)
                        {
                            case EPSSQLExpression.eSQLStatement.EQ:
                            case EPSSQLExpression.eSQLStatement.NE:
                            case EPSSQLExpression.eSQLStatement.LE:
                            case EPSSQLExpression.eSQLStatement.LT:
                            case EPSSQLExpression.eSQLStatement.GE:
                            case EPSSQLExpression.eSQLStatement.GT:
                                strret = string.Format("({0}{1}{2})", column, op, this._p1.ParameterName);
                                break;

                            case EPSSQLExpression.eSQLStatement.LIKE:
                                // The wildcards are concatenated around the parameter with +, so
                                // the parameter value stays the bare search text.
                                strret = string.Format("({0}{1}'%'+{2}+'%')", column, op, this._p1.ParameterName);
                                break;

                            case EPSSQLExpression.eSQLStatement.BTW:
                                strret = string.Format("({0}{1}{2} AND {3})", column, op, this._p1.ParameterName, this._p2.ParameterName);
                                break;
                        }

                        break;
                }
            }
            else
                strret = string.Format("({0} IS {1}NULL)", column, this._Statement.Equals(EPSSQLExpression.eSQLStatement.EQ) ? string.Empty : "NOT ");

            return strret;
        }

        /// <summary>
        /// Operators the renderers understand; the enum is private, so instances can only be built
        /// through the static factories.
        /// </summary>
        private enum eSQLStatement
        {
            EQ,
            NE,
            LE,
            LT,
            GE,
            GT,
            LIKE,
            BTW,
        }
    }
}
