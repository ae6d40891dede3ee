/*
 * Turns entity-type requests into EPSSQLQuery calls: each method builds a fresh query, with a
 * fresh adapter and connection, for the given type, adds filters or orders, and runs a select,
 * insert, update or delete. creaDominio must run before any call that looks up a mapper (the by-ID
 * load, both saves and the single delete), because those calls read the ID column alias from
 * _lDomain. Whether a save inserts or updates is decided per entity by whether its ID field is DB
 * null.
 */
using System;
using System.Collections.Generic;
using ZALVATIA.Data.Core.EPSSQL.DBObjects;
using ZALVATIA.Data.Core.EPSSQL.SQL;

namespace ZALVATIA.Data.Core.EPSSQL
{
    public class EPSSQLDAO
    {
        #region private fields...
        private eDBTipo _DBTipo;
        private string _ConnString = "";
        private bool _WebMode;
        private EPSSQLCollection _lDomain;
        private EPSSQLDBAdapter _Adapter;
        #endregion
        #region constructors...
        public EPSSQLDAO(eDBTipo ConnTipo, string ConnString, bool WebMode)
        {
            _DBTipo = ConnTipo;
            _ConnString = ConnString;
            _WebMode = WebMode;
        }
        #endregion

        #region Methods...
        public void Dispose()
        {
        }

        #region Util...

        /// <summary>
        /// Creates each listed type through its parameterless constructor and registers it in a new
        /// domain collection, replacing any earlier one.
        /// </summary>
        public void creaDominio(IList<Type> DomainTypeList)
        {
            _lDomain = new EPSSQLCollection();
            foreach (Type DomainType in DomainTypeList)
            {
                _lDomain.AddDomainEntity((EPSSQLEntity)Activator.CreateInstance(DomainType));
            }
        }

        private EPSSQLDBAdapter creaAdapter()
        {
            return new EPSSQLDBAdapter(_DBTipo, _ConnString);
        }
        /// <summary>
        /// Returns a new adapter on every call, so no connection is shared between queries.
        /// </summary>
        private EPSSQLDBAdapter getAdapter()
        {
            return creaAdapter();
        }

        public EPSSQLQuery getQuery()
        {
            return new EPSSQLQuery(null, getAdapter(), _DBTipo);
        }
        public EPSSQLQuery getQuery(Type DomainEntityType)
        {
            return new EPSSQLQuery(DomainEntityType, getAdapter(), _DBTipo);
        }
        #endregion
        #region API
        public EPSSQLCollection carica(Type EPSSQLCollectionEntityType, int? PageNumber, int? PageSize)
        {
            return getQuery(EPSSQLCollectionEntityType).select(false, PageNumber, PageSize);
        }
        public EPSSQLEntity carica(Type EPSSQLCollectionEntityType, int ID)
        {
            EPSSQLEntity result = null;
            EPSSQLCollection _list;
            EPSSQLQuery q = getQuery(EPSSQLCollectionEntityType);
            // Filters on the mapper's ID alias; after select(true, ...) the first returned entity
            // is the result, and no matching row gives null.
            q.addWhere(EPSSQLExpression.EQ(_lDomain.getMapper(EPSSQLCollectionEntityType).ID.Alias, ID));
            _list = q.select(true, null, null);

            //se il risultato è uno prendo l' entità.
            if (_list.Count >= 1)
                result = _list[0];
            _list = null;
            q = null;

            return result;
        }
        public EPSSQLCollection carica(Type EPSSQLCollectionEntityType, IList<EPSSQLExpression> ExpressionsList, IList<EPSSQLOrder> OrdersList, bool DLogica, int? PageNumber, int? PageSize)
        {
            EPSSQLQuery q = getQuery(EPSSQLCollectionEntityType);
            q.addWhere(ExpressionsList);
            q.addOrder(OrdersList);

            return q.select(DLogica, PageNumber, PageSize);
        }
        public bool salva(Type EPSSQLCollectionEntityType, EPSSQLEntity Entity)
        {
            bool result = false;
            EPSSQLQuery q = getQuery(EPSSQLCollectionEntityType);

            EPSSQLMapper _mapper = _lDomain.getMapper(EPSSQLCollectionEntityType);
            // A DB-null ID means the entity has not been stored yet, so it is inserted; any other
            // value sends it to update.
            if (Entity.isFieldDBNull(_mapper.ID.Alias))
                result = q.insert(Entity);
            else
                result = q.update(Entity);
            _mapper = null;
            q = null;

            return result;
        }
        public int salva(Type EPSSQLCollectionEntityType, EPSSQLCollection List)
        {
            int nr = 0, nru = 0;
            EPSSQLCollection _newObjs = new EPSSQLCollection(), _editedObjs = new EPSSQLCollection();

            EPSSQLMapper _mapper = _lDomain.getMapper(EPSSQLCollectionEntityType);

            // Splits the list by ID state so that one query can insert the new entities and update
            // the rest. With three new and two edited, insert gets three and update gets two, and
            // the returned value is the sum of the two counts the query reports.
            foreach (EPSSQLEntity o in List)
            {
                if (o.isFieldDBNull(_mapper.ID.Alias))
                    _newObjs.Add(o);
                else
                    _editedObjs.Add(o);
            }

            EPSSQLQuery q = getQuery(EPSSQLCollectionEntityType);
            _mapper = null;
            nr = q.insert(_newObjs);
            nru = q.update(_editedObjs);
            _newObjs = null;
            _editedObjs = null;

            return nr + nru;
        }

        public bool cancella(Type EPSSQLCollectionEntityType, EPSSQLEntity Entity)
        {
            EPSSQLMapper _mapper = _lDomain.getMapper(EPSSQLCollectionEntityType);
            EPSSQLQuery q = getQuery(EPSSQLCollectionEntityType);
            return q.delete(Entity);
        }
        public int cancella(Type EPSSQLCollectionEntityType, EPSSQLCollection List)
        {
            // Deletes the whole list through one query and returns the count that query reports.
            return getQuery(EPSSQLCollectionEntityType).delete(List);
        }
        #endregion
        #endregion

    }
}
