using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using ZALVATIA.Data.Core.EPSSQL.SQL;

namespace ZALVATIA.Data.Core.EPSSQL.DBObjects
{
    /// <summary>
    /// Builds and runs the statements of one domain entity type through its adapter; every value
    /// goes as a parameter. The adapter never throws, so a failed insert, update or delete gives
    /// false.
    /// </summary>
    public class EPSSQLQuery
    {
        #region private fields...
        private Type _DomainEntityType;
        private EPSSQLDBAdapter _Adapter;
        private EPSSQLMapper _Mapper;
        private List<EPSSQLExpression> _Where = new List<EPSSQLExpression>();
        private List<EPSSQLOrder> _Orders = new List<EPSSQLOrder>();
        #endregion
        #region constructors...
        /// <summary>
        /// Only SQL Server is served by the adapter, so every DBTipo gets its syntax.
        /// </summary>
        internal EPSSQLQuery(Type DomainEntityType, EPSSQLDBAdapter Adapter, eDBTipo DBTipo)
        {
            _DomainEntityType = DomainEntityType;
            _Adapter = Adapter;
            if (DomainEntityType != null)
                _Mapper = ((EPSSQLEntity)Activator.CreateInstance(DomainEntityType)).Mapper;
        }
        #endregion

        public void addWhere(EPSSQLExpression Expression)
        {
            _Where.Add(Expression);
        }

        public void addWhere(IList<EPSSQLExpression> ExpressionsList)
        {
            if (ExpressionsList != null)
                _Where.AddRange(ExpressionsList);
        }

        public void addOrder(IList<EPSSQLOrder> OrdersList)
        {
            if (OrdersList != null)
                _Orders.AddRange(OrdersList);
        }

        /// <summary>
        /// Every mapped column AS its alias, filtered by the added expressions and, with DLogica, by
        /// the mapper's DBDEL field. With both PageNumber (1 is the first) and PageSize, one page,
        /// ordered by the ID when no order was added.
        /// </summary>
        public EPSSQLCollection select(bool DLogica, int? PageNumber, int? PageSize)
        {
            IDbCommand cmd = _Adapter.SelectCommand;
            List<string> where = new List<string>();
            foreach (EPSSQLExpression expr in _Where)
            {
                expr.createSQLParameters(_Mapper, cmd);
                where.Add(expr.getParamSQLString(_Mapper));
            }
            if (DLogica && _Mapper.Fields.Exists(f => f.Alias == "DBDEL"))
                where.Add(string.Format("({0} IS NULL OR {0} = 0)", _Mapper.nameAsSQLColumn("DBDEL")));
            List<string> orders = _Orders.Select(o => o.getSQL(_Mapper)).ToList();
            bool paged = PageNumber.HasValue && PageSize.HasValue;
            if (paged && orders.Count == 0)
                orders.Add(_Mapper.nameAsSQLColumn(_Mapper.ID.Alias));

            StringBuilder sql = new StringBuilder("SELECT ");
            sql.Append(string.Join(", ", _Mapper.Fields.Select(f => string.Format("{0} AS {1}", _Mapper.nameAsSQLColumn(f.Alias), _Mapper.nameAsSQLColumnAlias(f.Alias)))));
            sql.Append(" FROM ").Append(_Mapper.nameAsSQLTable());
            if (where.Count > 0)
                sql.Append(" WHERE ").Append(string.Join(" AND ", where));
            if (orders.Count > 0)
                sql.Append(" ORDER BY ").Append(string.Join(", ", orders));

            // The parameters move from the select command to the one the adapter runs.
            List<IDataParameter> pars = cmd.Parameters.Cast<IDataParameter>().ToList();
            cmd.Parameters.Clear();
            if (paged)
            {
                sql.Append(" OFFSET @PageOffset ROWS FETCH NEXT @PageSize ROWS ONLY");
                pars.Add(createParameter("@PageOffset", (PageNumber.Value - 1) * PageSize.Value));
                pars.Add(createParameter("@PageSize", PageSize.Value));
            }
            DataTable dt = _Adapter.executeSQL(sql.ToString(), CommandType.Text, pars, eDBTipoRisultato.DATASET).Tables[0];
            return new EPSSQLCollection(_DomainEntityType) { Table = dt };
        }

        /// <summary>
        /// Inserts every field but the ID; the entity then holds its new ID.
        /// </summary>
        public bool insert(EPSSQLEntity Entity)
        {
            List<EPSSQLMapperField> fields = _Mapper.Fields.FindAll(f => f != _Mapper.ID);
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2}); SELECT SCOPE_IDENTITY()", _Mapper.nameAsSQLTable(), string.Join(", ", fields.Select(f => _Mapper.nameAsSQLColumn(f.Alias))), string.Join(", ", fields.Select(parameterName)));
            object result = _Adapter.executeSQL(sql, CommandType.Text, fieldParameters(Entity, fields), eDBTipoRisultato.SCALARE).Tables[0].Rows[0]["RESULT"];
            // RESULT holds the new ID, or the error message.
            if (!decimal.TryParse(Convert.ToString(result), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal ID))
                return false;
            Entity[_Mapper.ID.Alias] = Convert.ChangeType(ID, _Mapper.ID.Type);
            return true;
        }

        public int insert(EPSSQLCollection List) => List.Count(insert);

        /// <summary>
        /// Updates every field but the ID, on the row of the entity's ID.
        /// </summary>
        public bool update(EPSSQLEntity Entity)
        {
            List<EPSSQLMapperField> fields = _Mapper.Fields.FindAll(f => f != _Mapper.ID);
            string sql = string.Format("UPDATE {0} SET {1} WHERE {2}", _Mapper.nameAsSQLTable(), string.Join(", ", fields.Select(f => string.Format("{0} = {1}", _Mapper.nameAsSQLColumn(f.Alias), parameterName(f)))), whereID());
            return execute(sql, fieldParameters(Entity, _Mapper.Fields));
        }

        public int update(EPSSQLCollection List) => List.Count(update);

        public bool delete(EPSSQLEntity Entity)
        {
            string sql = string.Format("DELETE FROM {0} WHERE {1}", _Mapper.nameAsSQLTable(), whereID());
            return execute(sql, fieldParameters(Entity, new List<EPSSQLMapperField>() { _Mapper.ID }));
        }

        public int delete(EPSSQLCollection List) => List.Count(delete);

        public DataSet executeSQL(string SQL, CommandType TipoComando, eDBTipoRisultato TipoRisultato)
        {
            return _Adapter.executeSQL(SQL, TipoComando, null, TipoRisultato);
        }

        #region Util...
        private string parameterName(EPSSQLMapperField Field) => "@" + _Mapper.nameAsSQLColumnAlias(Field.Alias);

        private string whereID() => string.Format("{0} = {1}", _Mapper.nameAsSQLColumn(_Mapper.ID.Alias), parameterName(_Mapper.ID));

        private IList<IDataParameter> fieldParameters(EPSSQLEntity Entity, List<EPSSQLMapperField> Fields)
        {
            return Fields.Select(f => createParameter(parameterName(f), Entity[f.Alias])).ToList();
        }

        private IDataParameter createParameter(string Name, object Value)
        {
            IDbDataParameter p = _Adapter.SelectCommand.CreateParameter();
            p.ParameterName = Name;
            p.Value = Value;
            return p;
        }

        private bool execute(string SQL, IList<IDataParameter> Params)
        {
            return _Adapter.executeSQL(SQL, CommandType.Text, Params, eDBTipoRisultato.NONE).Tables[0].Rows[0]["RESULT"].Equals("OK");
        }
        #endregion
    }
}
