using System.Collections.Generic;
using System.Data;

namespace ZALVATIA.Data.Core.EPSSQL.DBObjects
{
    /// <summary>
    /// Maps a domain entity on its table: the ID field first, then the other fields.
    /// </summary>
    public class EPSSQLMapper
    {
        #region private fields...
        private string _Schema;
        private string _Table;
        #endregion
        #region constructors...
        public EPSSQLMapper(string Schema, string Table, EPSSQLMapperField ID, params EPSSQLMapperField[] Fields)
        {
            _Schema = Schema;
            _Table = Table;
            this.ID = ID;
            this.Fields = new List<EPSSQLMapperField>() { ID };
            this.Fields.AddRange(Fields);
        }
        #endregion

        public EPSSQLMapperField ID { get; }
        public List<EPSSQLMapperField> Fields { get; }

        internal string nameAsSQLTable() => string.Format("[{0}].[{1}]", _Schema, _Table);

        /// <summary>
        /// The table's bracketed column of the field with that alias.
        /// </summary>
        public string nameAsSQLColumn(string Alias) => string.Format("[{0}]", Fields.Find(f => f.Alias == Alias).Name);

        /// <summary>
        /// The name of the column in the select list, and the base of its parameter names.
        /// </summary>
        public string nameAsSQLColumnAlias(string Alias) => Alias;

        /// <summary>
        /// An empty table with one column per alias, of the field's type.
        /// </summary>
        internal DataTable createTable()
        {
            DataTable table = new DataTable(_Table);
            foreach (EPSSQLMapperField field in Fields)
                table.Columns.Add(field.Alias, field.Type);
            return table;
        }
    }
}
