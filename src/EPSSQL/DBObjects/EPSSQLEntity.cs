using System;
using System.Data;

namespace ZALVATIA.Data.Core.EPSSQL.DBObjects
{
    /// <summary>
    /// Base of a domain entity: a subclass with a parameterless constructor hands its mapper to this
    /// one. The values live in a DataRow with one column per alias, DB null until set.
    /// </summary>
    public abstract class EPSSQLEntity
    {
        protected EPSSQLEntity(EPSSQLMapper Mapper)
        {
            this.Mapper = Mapper;
            Row = Mapper.createTable().NewRow();
        }

        public EPSSQLMapper Mapper { get; }

        internal DataRow Row { get; set; }

        /// <summary>
        /// The value of the field with that alias; null is stored as DB null.
        /// </summary>
        public object this[string Alias]
        {
            get { return Row[Alias]; }
            set { Row[Alias] = value ?? DBNull.Value; }
        }

        public bool isFieldDBNull(string Alias) => Row.IsNull(Alias);
    }
}
