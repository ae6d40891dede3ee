/*
 * Provides generic load, save and delete over one Entity Framework Core entity set. Filters come
 * either as expression trees or as Dynamic LINQ strings, and sort orders come as "Property
 * [asc|desc]" strings. Derived classes supply the DbContext and DbSet, and every operation goes
 * through them. Save and Delete first look up the stored row by the primary-key values read from
 * the given entity, then choose insert or update, or soft or hard delete. Entities with the
 * logical interfaces get audit user and date fields; list variants defer SaveChanges to one call
 * at the end.
 */
using ZALVATIA.Auth.Extensions;
using ZALVATIA.Auth.Shared.Models.Interfaces;
using ZALVATIA.Data.Core.EF.SQL;
using ZALVATIA.Data.Shared.EF;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text;

namespace ZALVATIA.Data.Core.EF
{
    public abstract class EFProvider<T> : IEFProvider<T>
        where T : EFEntity
    {
        /// <summary>
        /// Neither Ctx nor Set is assigned in this class; a subclass must set both before any call,
        /// since every method dereferences them.
        /// </summary>
        protected DbContext Ctx { get; set; }
        public DbSet<T> Set { get; protected set; }

        /// <summary>
        /// Stays null when no service provider is passed or it has no IHttpContextAccessor; audit
        /// code then falls back to an empty AuthIdentity.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        protected EFProvider()
        {
        }

        protected EFProvider(IServiceProvider serviceProvider)
        {
            if (serviceProvider != null)
            {
                _httpContextAccessor = (IHttpContextAccessor)serviceProvider.GetService(typeof(IHttpContextAccessor));
            }
        }

        #region Load

        /// <summary>
        /// Carica una singola entity in base alla chiave primaria.
        /// </summary>
        /// <param name="ID">Valore chiave primaria</param>
        /// <returns>Entity corrispondente all' ID</returns>
        public virtual T LoadSingle(int ID)
        {
            // Find checks entities already tracked by the context first and queries the database
            // only when none matches; it returns null when no row has this key.
            return Set.Find(ID);
        }

        /// <summary>
        /// Carica una singola entity in base alla chiave primaria.
        /// </summary>
        /// <param name="ID">Valore chiave primaria</param>
        /// <returns>Entity corrispondente all' ID</returns>
        public virtual T LoadSingle(string ID)
        {
            return Set.Find(ID);
        }

        public virtual T LoadSingle(Expression<Func<T, bool>> where)
        {
            // Count and then First send two queries. The result is null when nothing matches,
            // otherwise the first row in database order, since no ordering is applied.
            IQueryable<T> query = Set.Where(where);

            T retItem = null;
            if (query.Count() > 0)
            {
                retItem = query.First();
            }

            return retItem;
        }

        /// <summary>
        /// Carica una singola entity in base alle chiave definite in un dictionary.
        /// </summary>
        /// <param name="keyvalues">Dictionary delle chiavi e relativi valori</param>
        /// <returns>Entity corrispondente</returns>
        public virtual T LoadSingle(IDictionary<string, object> keyvalues)
        {
            // Values go to Find positionally, so the dictionary must enumerate them in primary-key
            // order; the key names are ignored. A null dictionary throws here, while
            // Load(IDictionary) returns null.
            IList<object> keys = new List<object>();

            foreach (string key in keyvalues.Keys)
            {
                keys.Add(keyvalues[key]);
            }

            return Set.Find(keys.ToArray());
        }

        public virtual T LoadSingle(IList<Expression<Func<T, bool>>> where)
        {
            IQueryable<T> query = Set.AsQueryable();

            // Each expression is chained as another Where, so all of them must hold.
            query = ApplyWhere(query, where);

            T retItem = null;
            if (query.Count() > 0)
            {
                retItem = query.First();
            }

            return retItem;
        }

        /// <summary>
        /// Ricarica una singola entity in base alla chiave primaria dalla sorgente dati.
        /// </summary>
        /// <param name="entity">Entity da ricaricare</param>
        /// <returns>Entity ricaricata</returns>
        public virtual T ReloadSingle(T entity)
        {
            // Reload overwrites the tracked instance with database values, so the same object
            // comes back, not a new one.
            Ctx.Entry(entity).Reload();
            return entity;
        }

        [Obsolete("Use new GetExpressionsList()")]
        public IList<Expression<Func<T, bool>>> getWhereList()
        {
            return GetExprList();
        }

        /// <summary>
        /// These helpers return a new empty list on each call, for callers to fill and pass to the
        /// Load overloads.
        /// </summary>
        public IList<Expression<Func<T, bool>>> GetExprList()
        {
            return new List<Expression<Func<T, bool>>>();
        }

        public IList<EFSQLExpression> GetSQLExprList()
        {
            return new List<EFSQLExpression>();
        }

        public IList<string> GetOrdersList()
        {
            return new List<string>();
        }

        public virtual IList<T> Load()
        {
            return Set.ToList();
        }

        public virtual IList<T> Load(Expression<Func<T, bool>> where)
        {
            return Set.AsQueryable().Where(where).ToList();
        }

        /// <summary>
        /// Carica una lista di entity in base ad espressioni
        /// </summary>
        /// <param name="where">Lista di espressioni</param>
        /// <returns>Lista di entity corrispondenti</returns>
        public virtual IList<T> Load(IList<Expression<Func<T, bool>>> where)
        {
            IQueryable<T> query = Set.AsQueryable();

            query = ApplyWhere(query, where);

            return query.ToList();
        }

        public virtual IList<T> Load(IList<string> where)
        {
            IQueryable<T> query = Set.AsQueryable();

            // String filters are parsed by System.Linq.Dynamic.Core, so each must be a valid
            // Dynamic LINQ predicate over the properties of T; successive ones combine with AND.
            query = ApplyWhere(query, where);

            return query.ToList();
        }

        public virtual IList<T> Load(IList<Expression<Func<T, bool>>> where, IList<string> orders)
        {
            IQueryable<T> query = Set.AsQueryable();

            query = ApplyWhere(query, where);
            // Filters go in before ordering; the query still runs only at ToList.
            query = ApplyOrdersQueryable(query, orders);

            return query.ToList();
        }

        public virtual IList<T> Load(IList<string> where, IList<string> orders)
        {
            IQueryable<T> query = Set.AsQueryable();

            query = ApplyWhere(query, where);
            query = ApplyOrdersQueryable(query, orders);

            return query.ToList();
        }

        public virtual T Load(IDictionary<string, object> keyvalues)
        {
            T item = null;

            // A null keyvalues yields null without touching the database.
            if (keyvalues != null)
            {
                IList<object> keys = new List<object>();

                foreach (string key in keyvalues.Keys)
                {
                    keys.Add(keyvalues[key]);
                }

                item = Set.Find(keys.ToArray());
            }

            return item;
        }

        public virtual EFPagedResult<T> Load(IList<Expression<Func<T, bool>>> where, IList<string> orders, int Skip, int Take)
        {
            IQueryable<T> query = Set.AsQueryable();

            query = ApplyWhere(query, where);
            query = ApplyOrdersQueryable(query, orders);

            // The total comes from a second Count over the filtered, unpaged query, so a page of
            // 10 rows out of 57 matches reports 57. Without orders, the contents of each page
            // follow database order.
            return new EFPagedResult<T>(query.Skip(Skip).Take(Take).ToList(), query.Count());
        }

        public virtual EFPagedResult<T> Load(IList<string> where, IList<string> orders, int Skip, int Take)
        {
            IQueryable<T> query = Set.AsQueryable();

            query = ApplyWhere(query, where);
            query = ApplyOrdersQueryable(query, orders);

            return new EFPagedResult<T>(query.Skip(Skip).Take(Take).ToList(), query.Count());
        }

        public virtual IQueryable<T> GetQueryable()
        {
            return Set.AsQueryable();
        }

        public virtual IQueryable<T> ReloadQueryableEntities(IQueryable<T> q)
        {
            IList<T> entities = q.ToList();

            foreach (T item in q.ToList())
            {
                Ctx.Entry(item).Reload();
            }
            // The result is an in-memory IQueryable over the loaded list, so operators added to it
            // later run in LINQ to Objects, not in the database.
            IQueryable<T> retQ = entities.AsQueryable<T>();
            return retQ;
        }

        private IQueryable<T> ApplyWhere(IQueryable<T> q, IList<Expression<Func<T, bool>>> where)
        {
            if (where != null)
            {
                foreach (Expression<Func<T, bool>> expr in where)
                {
                    q = q.Where(expr);
                }
            }
            return q;
        }

        private IQueryable<T> ApplyWhere(IQueryable<T> q, IList<string> where)
        {
            if (where != null)
            {
                foreach (string expr in where)
                {
                    q = q.Where(expr);
                }
            }
            return q;
        }
        /// <summary>
        /// Builds one Dynamic LINQ ordering string, with list order as sort priority. An item with
        /// one token, or with a second token of ASC or ASCENDING in any case, is copied as is; any
        /// other second token becomes desc on the first token. Example: ["Name", "Date DESCENDING",
        /// "Code asc"] gives "Name,Date desc,Code asc". Null or empty orders leave q unchanged.
        /// </summary>
        public IQueryable<T> ApplyOrdersQueryable(IQueryable<T> q, IList<string> orders)
        {
            StringBuilder orderby = new StringBuilder();

            if (orders != null && orders.Count > 0)
            {
                string sep = string.Empty;

                foreach (string s in orders)
                {
                    // Splits on single spaces, so "Date  desc" with two spaces yields an empty
                    // second token and sorts descending.
                    string[] s2 = s.Split(' ');
                    if (s2.Count().Equals(1) || s2[1].ToUpper().Equals("ASC") || s2[1].ToUpper().Equals("ASCENDING"))
                    {
                        orderby.Append(sep).Append(s);
                    }
                    else
                    {
                        orderby.Append(sep).Append(string.Format("{0} desc", s2[0]));
                    }
                    sep = ",";
                }

                q = q.OrderBy(orderby.ToString());
            }

            return q;
        }

        #endregion Load

        #region Save

        /// <summary>
        /// Salva una Entity all'interno del provider.
        /// </summary>
        /// <param name="entity">Entity da salvare</param>
        /// <returns>Entity aggiornata dell'id (solo in inserimento).</returns>
        public virtual T Save(T entity)
        {
            // A null entity is returned with no work done; otherwise the same instance comes back,
            // carrying any key the database generated on insert.
            T me = entity;
            if (entity != null)
            {
                Save(entity, true);
            }
            return me;
        }

        /// <summary>
        /// Decides between insert and update by looking up the stored row from the entity's
        /// non-null key values. An int key of 0 is not null, so Find(0) is tried, finds nothing and
        /// the entity is inserted. With savechanges false, the change stays pending in the context
        /// for the caller to flush.
        /// </summary>
        private T Save(T entity, bool savechanges)
        {
            T itemToUpdate = null;
            if (GetKeyValues(entity) != null)
            {
                itemToUpdate = Load(GetKeyValues(entity));
            }

            // With no stored row, the entity is inserted. Otherwise the tracked stored row is
            // detached, the incoming instance is added and then flagged Modified. EF Core thus
            // tracks one instance per key, and SaveChanges writes an UPDATE of all mapped columns
            // instead of an INSERT.
            if (itemToUpdate == null)
            {
                // Insert
                Set.Add(entity);
                if (entity is EFEntityLogical entLogical)
                {
                    // On insert, DBUSERINS and DBUSERUPD are stamped only for an authenticated
                    // identity, but both dates always are, with DBDATEUPD copied so the two match
                    // exactly.
                    IAuthIdentity authIdentity = _httpContextAccessor?.GetZALVATIAIdentity() ?? new Auth.Shared.Models.AuthIdentity();
                    if (authIdentity.IsAuthenticated)
                    {
                        entLogical.DBUSERINS = authIdentity.User.Username;
                        entLogical.DBUSERUPD = authIdentity.User.Username;
                    }

                    entLogical.DBDATEINS = DateTime.Now;
                    entLogical.DBDATEUPD = entLogical.DBDATEINS;
                }
            }
            else
            {
                // Update
                if (entity is IEFEntityLogical entLogical)
                {
                    // On update, DBUSERUPD is stamped only when authenticated and DBDATEUPD
                    // always, after CopyLogicalProperties has received the stored row.
                    IAuthIdentity authIdentity = _httpContextAccessor?.GetZALVATIAIdentity() ?? new Auth.Shared.Models.AuthIdentity();
                    entLogical.CopyLogicalProperties((IEFEntityLogical)itemToUpdate);
                    if (authIdentity.IsAuthenticated)
                    {
                        entLogical.DBUSERUPD = authIdentity.User.Username;
                    }
                    entLogical.DBDATEUPD = DateTime.Now;
                }
                // Scollego l'oggetto attaccato
                Ctx.Entry(itemToUpdate).State = EntityState.Detached;
                // Collego alla sorgente dati
                Set.Add(entity);
                // Imposto per l'aggiornamento
                Ctx.Entry(entity).State = EntityState.Modified;
            }

            if (savechanges)
            {
                Ctx.SaveChanges();
            }

            return entity;
        }

        public virtual IList<T> Save(IList<T> entities)
        {
            // Null or empty lists do nothing. Otherwise each entity is staged without saving, and
            // one SaveChanges call writes them all together.
            if (entities != null && !entities.Count.Equals(0))
            {
                foreach (T item in entities)
                {
                    Save(item, false);
                }

                Ctx.SaveChanges();
            }
            return entities;
        }

        #endregion Save

        #region Delete

        public bool Delete(int ID)
        {
            // A missing ID makes LoadSingle return null, which Delete turns into false without
            // saving.
            T entity = LoadSingle(ID);
            return Delete(entity, true);
        }

        public bool Delete(string Id)
        {
            T entity = LoadSingle(Id);
            return Delete(entity, true);
        }

        public bool Delete(IList<int> IDs)
        {
            bool ret = true;
            // ret ends false if any ID is missing, yet SaveChanges still runs for the rows found;
            // a null list throws.
            foreach (int ID in IDs)
            {
                T entity = LoadSingle(ID);
                ret &= Delete(entity, false);
            }

            Ctx.SaveChanges();

            return ret;
        }

        public bool Delete(T entity)
        {
            return Delete(entity, true);
        }

        /// <summary>
        /// Re-reads the stored row by key instead of using the passed instance. A row implementing
        /// IEFEntityLogical is soft deleted: DBDEL is set, DBUSERDEL only when authenticated,
        /// DBDATEDEL always, and its state is forced to Modified. Any other row is removed. Returns
        /// true only when a stored row was found.
        /// </summary>
        private bool Delete(T entity, bool savechanges)
        {
            bool ret = true;

            T entityToUpdate = null;

            if (entity != null && GetKeyValues(entity) != null)
            {
                entityToUpdate = Load(GetKeyValues(entity));
            }

            if (entityToUpdate != null)
            {
                if (entityToUpdate is IEFEntityLogical entLogical)
                {
                    IAuthIdentity authIdentity = _httpContextAccessor?.GetZALVATIAIdentity() ?? new Auth.Shared.Models.AuthIdentity();
                    entLogical.DBDEL = true;
                    if (authIdentity.IsAuthenticated)
                    {
                        entLogical.DBUSERDEL = authIdentity.User.Username;
                    }
                    entLogical.DBDATEDEL = DateTime.Now;
                    Ctx.Entry(entityToUpdate).State = EntityState.Modified;
                }
                else
                {
                    Set.Remove(entityToUpdate);
                }
                
                if (savechanges)
                {
                    Ctx.SaveChanges();
                }
            }

            return ret && entityToUpdate != null;
        }

        /// <summary>
        /// Collega un entity non ancora attaccato all'EF.
        /// </summary>
        /// <param name="entity">Entity</param>
        public bool AttachEntity(T entity)
        {
            // Attach followed by Unchanged tracks the entity with no pending writes. Any
            // exception, such as another tracked instance with the same key, yields false instead
            // of propagating.
            bool ret = true;
            try
            {
                Set.Attach(entity);
                Ctx.Entry(entity).State = EntityState.Unchanged;
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        public bool Delete(IList<T> entities)
        {
            bool ret = true;
            foreach (T entity in entities)
            {
                ret &= Delete(entity, false);
            }

            Ctx.SaveChanges();

            return ret;
        }

        /// <summary>
        /// Reads primary-key names from the EF model and their values from T by reflection,
        /// skipping null values. Returns null when every key is null, which callers treat as a new
        /// entity. For a composite key (A, B) with B null, the result holds only A.
        /// </summary>
        private IDictionary<string, object> GetKeyValues(T entity)
        {
            IDictionary<string, object> keyValues = new Dictionary<string, object>();

            IEnumerable<string> KeyNames = Ctx.Model.FindEntityType(typeof(T)).FindPrimaryKey().Properties.Select(x => x.Name);

            foreach (string key in KeyNames)
            {
                if (entity.GetType().GetProperty(key).GetValue(entity, null) != null)
                {
                    keyValues.Add(key, entity.GetType().GetProperty(key).GetValue(entity, null));
                }
            }

            if (keyValues.Count.Equals(0))
            {
                keyValues = null;
            }

            return keyValues;
        }

        private bool AreKeysDefined(T entity)
        {
            bool ret = true;

            foreach (object value in GetKeyValues(entity).Values)
            {
                ret &= (value != null);
                if (ret)
                {
                    if (value is int?)
                    {
                        ret &= !value.Equals(0);
                    }
                }
            }

            return ret;
        }

        #endregion Delete
    }
}
