/*
 * Wraps one database connection and a data adapter whose select, insert, update and delete
 * commands all use that connection as text commands. Only SQL Server 2012 and 2016 build these
 * objects; for any other type the fields stay null and later calls fail on them. executeSQL with
 * arguments builds its own command on the connection and runs it in one of three result modes. It
 * returns every outcome, errors included, as a DataSet, and leaves the connection open only if it
 * was open before.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ZALVATIA.Data.Core.EPSSQL.SQL
{
    internal class EPSSQLDBAdapter
    {
        //fields...
        private IDbDataAdapter _da;
        private IDbConnection _conn;

        public EPSSQLDBAdapter(eDBTipo ConnTipo, string ConnString)
        {
            try
            {
                switch (ConnTipo)
                {
                    case eDBTipo.SQL_SERVER2012:
                    case eDBTipo.SQL_SERVER2016:
                        _da = new SqlDataAdapter();
                        _conn = new SqlConnection(ConnString);
                        _da.SelectCommand = new SqlCommand();
                        // CommandTimeout is in seconds; only the select command gets 60, and the
                        // other commands keep the provider default.
                        _da.SelectCommand.CommandTimeout = 60;
                        _da.InsertCommand = new SqlCommand();
                        _da.UpdateCommand = new SqlCommand();
                        _da.DeleteCommand = new SqlCommand();
                        break;
                    default:
                        break;
                }
                // Skipped when the type is unsupported, since no commands exist to wire.
                if (_da != null)
                {
                    _da.SelectCommand.Connection = _conn;
                    _da.SelectCommand.CommandType = CommandType.Text;
                    _da.InsertCommand.Connection = _conn;
                    _da.InsertCommand.CommandType = CommandType.Text;
                    _da.UpdateCommand.Connection = _conn;
                    _da.UpdateCommand.CommandType = CommandType.Text;
                    _da.DeleteCommand.Connection = _conn;
                    _da.DeleteCommand.CommandType = CommandType.Text;
                }
            }
            catch (Exception)
            {

            }
        }

        //effettua un test di connessione
        public bool testConnessione()
        {
            // Opens and closes the connection once; any exception, such as from a bad connection
            // string or an unreachable server, gives false.
            try
            {
                _conn.Open();
                _conn.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public IDbCommand SelectCommand
        {
            get { return _da.SelectCommand; }
        }
        public IDbCommand UpdateCommand
        {
            get { return _da.UpdateCommand; }
        }
        public IDbCommand InsertCommand
        {
            get { return _da.InsertCommand; }
        }
        public IDbCommand DeleteCommand
        {
            get { return _da.DeleteCommand; }
        }
        /// <summary>
        /// metodo di esecuzione dello statement settato nell' adapter da chiamare se si fa
        /// alarovvero l' utilizzo dei metodi UpdateCommand.... ecc l' utilizzo dello statememt select
        /// classico va fatto con le altre overloads.
        /// </summary>
        /// <returns></returns>
        public DataSet executeSQL()
        {
            #region Impostazioni dataset e imposta commandType
            // Fill runs whatever command is set in SelectCommand; DbDataAdapter opens a closed
            // connection for the call and closes it again afterwards.
            DataSet _dataSet = null;
            _dataSet = new DataSet();
            _da.Fill(_dataSet);
            #endregion
            return _dataSet;
        }

        public DataSet executeSQL(string SQL, CommandType TipoComando, IList<IDataParameter> Params, eDBTipoRisultato TipoRisultato)
        {
            #region Impostazione dataset e imposta commandType
            DataSet result = new DataSet();
            DataRow r;

            IDbCommand _cmd;
            _cmd = _conn.CreateCommand();
            _cmd.CommandText = SQL;
            _cmd.CommandType = TipoComando;
            if (Params != null)
                foreach (IDataParameter p in Params)
                    _cmd.Parameters.Add(p);

            // The state is read before opening so that the connection is closed afterwards only if
            // this call opened it, and a caller that opened it keeps it open across calls. Open
            // sits outside the try blocks, so a failure to connect propagates to the caller.
            ConnectionState _cs = _conn.State;
            if (_cs.Equals(ConnectionState.Closed))
                _conn.Open();
            #endregion
            #region Effetuo secondo la richiesta....
            switch (TipoRisultato)
            {
                // The outcome becomes a one-row table with a RESULT column holding OK on success
                // or the exception text, so callers must read that cell rather than catch an
                // exception.
                case eDBTipoRisultato.NONE:
                    result.Tables.Add().Columns.Add("RESULT");
                    r = result.Tables[0].NewRow();
                    try
                    {
                        _cmd.ExecuteNonQuery();
                        r["RESULT"] = "OK";
                    }
                    catch (Exception ex)
                    {
                        r["RESULT"] = ex.Message;
                    };
                    result.Tables[0].Rows.Add(r);
                    break;
                // RESULT holds the first column of the first row, or the exception text on
                // failure.
                case eDBTipoRisultato.SCALARE:
                    result.Tables.Add().Columns.Add("RESULT");
                    r = result.Tables[0].NewRow();
                    try
                    {
                        r["RESULT"] = _cmd.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        r["RESULT"] = ex.Message;
                    };
                    result.Tables[0].Rows.Add(r);
                    break;
                case eDBTipoRisultato.DATASET:
                    try
                    {
                        // DataTable.Load moves the reader on to the next result set and closes it
                        // after the last one, so the loop puts each result set in its own table: a
                        // procedure with two selects gives tables 0 and 1.
                        IDataReader ir = _cmd.ExecuteReader();
                        result.Tables.Add().Load(ir);
                        while (!ir.IsClosed)
                            result.Tables.Add().Load(ir);
                        ir = null;
                    }
                    catch (Exception ex)
                    {
                        // Tables loaded before the error are dropped, so the message row is the
                        // only result, at index zero.
                        result.Tables.Clear();
                        result.Tables.Add().Columns.Add("RESULT");
                        r = result.Tables[0].NewRow();
                        r["RESULT"] = ex.Message;
                        result.Tables[0].Rows.Add(r);
                    }
                    break;
                // Any other mode returns an empty DataSet with no tables.
                default:
                    break;
            }
            if (_cs.Equals(ConnectionState.Closed))
                _conn.Close();
            #endregion
            #region ripulisco il contenuto della command, si necessario per riutilizzarla.
            // Only the command is released; the connection belongs to this adapter and stays
            // available for further calls.
            _cmd.Parameters.Clear();
            _cmd.Dispose();
            _cmd = null;
            #endregion
            return result;
        }
    }
}
