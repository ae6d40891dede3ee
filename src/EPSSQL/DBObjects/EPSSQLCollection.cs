using System;
using System.Collections.Generic;
using System.Data;

namespace ZALVATIA.Data.Core.EPSSQL.DBObjects
{
    /// <summary>
    /// A list of entities of one type, or the DAO's domain: one entity of each domain type.
    /// </summary>
    public class EPSSQLCollection : List<EPSSQLEntity>
    {
        #region private fields...
        private Type _EntityType;
        private DataTable _Table;
        #endregion
        #region constructors...
        public EPSSQLCollection()
        {
        }

        public EPSSQLCollection(Type EntityType)
        {
            _EntityType = EntityType;
        }
        #endregion

        /// <summary>
        /// Setting it makes the collection one entity of its type per row, over that row.
        /// </summary>
        public DataTable Table
        {
            get { return _Table; }
            set
            {
                _Table = value;
                Clear();
                foreach (DataRow row in value.Rows)
                {
                    EPSSQLEntity entity = (EPSSQLEntity)Activator.CreateInstance(_EntityType);
                    entity.Row = row;
                    Add(entity);
                }
            }
        }

        public void AddDomainEntity(EPSSQLEntity Entity)
        {
            Add(Entity);
        }

        /// <summary>
        /// The mapper of the domain entity of that type, null when the type is not in the domain.
        /// </summary>
        public EPSSQLMapper getMapper(Type EntityType) => Find(e => e.GetType() == EntityType)?.Mapper;
    }
}
