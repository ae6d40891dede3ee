using ZALVATIA.Auth.Extensions;
using ZALVATIA.Auth.Shared.Models;
using ZALVATIA.Auth.Shared.Models.Interfaces;
using ZALVATIA.Common.Services.Miscellaneous;
using ZALVATIA.Data.Shared.Entities;
using ZALVATIA.Data.Shared.Entities.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZALVATIA.Data.Core.Extensions
{
    /// <summary>
    ///     Questa classe implementa dei metodi di estensione per il DBSet di EntityFramework.
    /// </summary>
    public static partial class DbSetExtension
    {
        #region Private Methods...

        /// <summary>
        /// The DbContext of the set, found through the set's service provider at each call.
        /// </summary>
        private static DbContext GetDbContext<T>(DbSet<T> set) where T : ZALVATIAEntityBase
        {
            return ((IInfrastructure<IServiceProvider>)set).Instance.GetService(typeof(ICurrentDbContext)) is not ICurrentDbContext provider ? null : provider.Context;
        }

        /// <summary>
        /// Reads the primary key values by reflection, skipping properties that are null. Returns
        /// null rather than an empty dictionary when no key value is set.
        /// </summary>
        private static IDictionary<string, object> GetKeyValues<T>(DbSet<T> set, T entity) where T : ZALVATIAEntityBase
        {
            IDictionary<string, object> keyValues = new Dictionary<string, object>();
            var primaryKeyPropertyNames = GetDbContext(set).Model.FindEntityType(typeof(T)).FindPrimaryKey().Properties.Select(x => x.Name);
            foreach (string propName in primaryKeyPropertyNames)
                if (entity.GetType().GetProperty(propName).GetValue(entity, null) != null)
                    keyValues.Add(propName, entity.GetType().GetProperty(propName).GetValue(entity, null));
            // Callers test for null, not for an empty dictionary, to tell that the entity carries
            // no key.
            if (keyValues.Count.Equals(0))
                keyValues = null;
            return keyValues;
        }
        #endregion
        #region Extension Methods...
        /// <summary>
        ///     Questo metodo di estensione salva un oggetto nel database ( non serve chiamarlo immediatamente
        ///     può essere chiamato una volta simulando l' UNIT OF WORK )
        /// </summary>
        /// <typeparam name="T">Il tipo dell' entita</typeparam>
        /// <param name="set">il DbSet dell' entità che viene passata.</param>
        /// <param name="entity">L'entità che viene salveta, quindi il contenuto del DbSet alla chiamata di SaveChanges</param>
        public static async Task<T> Save<T>(this DbSet<T> set, T entity) where T : ZALVATIAEntityBase
        {
            T tmp_entity = entity;
            if (entity != null)
                await Save(set, entity, true);

            return tmp_entity;
        }
        /// <summary>
        /// Saves every entity without committing, then commits once. A null or empty list is
        /// returned untouched and nothing is committed.
        /// </summary>
        public static async Task<IList<T>> Save<T>(this DbSet<T> set, IList<T> entities) where T : ZALVATIAEntityBase
        {


            if (entities != null)
                if (!entities.Count.Equals(0))
                {
                    foreach (T entity in entities)
                        await Save(set, entity, false);
                    GetDbContext(set).SaveChanges();
                }
            return entities;
        }

        /// <summary>
        /// Inserts the entity when no stored row has its key, else updates it. An IEPSEntityExtended
        /// gets its insert stamps on insert, keeps the stored ones on update, and gets its update
        /// stamps on every save; the user stamps only for an authenticated user.
        /// </summary>
        private static async Task<T> Save<T>(DbSet<T> set, T entity, bool savechanges) where T : ZALVATIAEntityBase
        {
            T tmp_objt = default;
            if (GetKeyValues(set, entity) != null)
                tmp_objt = await set.FindAsync(GetKeyValues(set, entity).Values.ToArray());

            _ = StaticServicesResolver.TryResolve(out IHttpContextAccessor _httpContextAccessor);
            IAuthIdentity _authIdentity = _httpContextAccessor?.GetZALVATIAIdentity() ?? new AuthIdentity();
            if (tmp_objt == null)
            {
                set.Add(entity);
                if (entity is IEPSEntityExtended entityExtended)
                {
                    if (_authIdentity.IsAuthenticated)
                    {
                        entityExtended.DBUSERINS = _authIdentity.User.Username;
                        entityExtended.DBUSERUPD = _authIdentity.User.Username;
                    }
                    entityExtended.DBDATEINS = DateTime.Now;
                    entityExtended.DBDATEUPD = entityExtended.DBDATEINS;
                }
            }
            else
            {
                if (entity is IEPSEntityExtended entityExtended && tmp_objt is IEPSEntityExtended dbEntityExtended)
                {
                    entityExtended.DBUSERINS = dbEntityExtended.DBUSERINS;
                    entityExtended.DBDATEINS = dbEntityExtended.DBDATEINS;
                    if (_authIdentity.IsAuthenticated)
                        entityExtended.DBUSERUPD = _authIdentity.User.Username;
                    entityExtended.DBDATEUPD = DateTime.Now;
                }
                GetDbContext(set).Entry(tmp_objt).State = EntityState.Detached;
                set.Add(entity);
                GetDbContext(set).Entry(entity).State = EntityState.Modified;
            }

            if (savechanges)
                GetDbContext(set).SaveChanges();
            return entity;
        }

        /// <summary>
        ///     Questo metodo di estensione cancella un oggetto dal database ( non serve chiamarlo immediatamente
        ///     può essere chiamato una volta simulando l' UNIT OF WORK )
        /// </summary>
        /// <typeparam name="T">Il tipo dell' entita</typeparam>
        /// <param name="set">il DbSet dell' entita' da cancellare.</param>
        /// <param name="ID">ID dell' entita da cancellare.</param>
        public static async Task<bool> Delete<T>(this DbSet<T> set, int ID) where T : ZALVATIAEntityBase
        {
            T _entity = default;

            _entity = await set.FindAsync(new List<object>() { ID }.ToArray());

            return await Delete(set, _entity, true);
        }

        /// <summary>
        ///     Questo metodo di estensione cancella un oggetto dal database ( non serve chiamarlo immediatamente
        ///     può essere chiamato una volta simulando l' UNIT OF WORK ), viene soft delete.
        /// </summary>
        /// <typeparam name="T">Il tipo dell' entita</typeparam>
        /// <param name="set">Il DbSet dell' entita' da cancellare.</param>
        /// <param name="ID">ID dell' entita da cancellare.</param>
        public static async Task<bool> Delete<T>(this DbSet<T> set, string ID) where T : ZALVATIAEntityBase
        {
            T _entity = default;
            _entity = await set.FindAsync(new List<object>() { ID }.ToArray());

            return await Delete(set, _entity, true);
        }

        /// <summary>
        ///     Questo metodo di estensione cancella dei record identificati da una serie di ID presenti in
        ///     IList.  Dive essere una IList contenente
        ///     tutti gli ID. Cosi vengono cancellati dal DbSet tutti gli oggetti in lista.
        /// </summary>
        /// <typeparam name="T">Il tipo dell' entita</typeparam>
        /// <param name="set">Il DbSet dell' entita' da cancellare.</param>
        /// <param name="IDs">Gli ID delle entita da cancellare.</param>
        public static async Task<bool> Delete<T>(this DbSet<T> set, IList<int> IDs) where T : ZALVATIAEntityBase
        {
            bool result = true;
            T entity = default;
            foreach (int ID in IDs)
            {
                entity = await set.FindAsync(new List<object>() { ID }.ToArray());
                result = result & await Delete(set, entity, false);
            }

            // Runs even when IDs is empty.
            GetDbContext(set).SaveChanges();
            return result;
        }

        /// <summary>
        ///     Questo metodo di estensione cancella un oggetto dal database ( non serve chiamarlo immediatamente
        ///     può essere chiamato una volta simulando l' UNIT OF WORK )
        /// </summary>
        /// <typeparam name="T">Il tipo dell' entita</typeparam>
        /// <param name="set">il DbSet dell' entita' da cancellare.</param>
        /// <param name="entity">L'entita' da cancellare.</param>
        public static async Task<bool> Delete<T>(this DbSet<T> set, T entity) where T : ZALVATIAEntityBase
        {
            return await Delete(set, entity, true);
        }

        /// <summary>
        ///     Questo metodo di estensione cancella un oggetto dal database ( non serve chiamarlo immediatamente
        ///     può essere chiamato una volta simulando l' UNIT OF WORK )
        /// </summary>
        /// <typeparam name="T">Il tipo dell' entita</typeparam>
        /// <param name="set">il DbSet dell' entita' da cancellare.</param>
        /// <param name="entities">Lista di entita' da cancellare.</param>
        public static async Task<bool> Delete<T>(this DbSet<T> set, IList<T> entities) where T : ZALVATIAEntityBase
        {
            bool result = true;

            foreach (T entity in entities)
                result = result & await Delete(set, entity, false);

            GetDbContext(set).SaveChanges();
            return result;
        }

        /// <summary>
        ///     Questo metodo di estensione cancella un oggetto dal database ( non serve chiamarlo immediatamente
        ///     può essere chiamato una volta simulando l' UNIT OF WORK ), viene soft delete.
        /// </summary>
        /// <typeparam name="T">Il tipo dell' entita</typeparam>
        /// <param name="set">Il DbSet dell' entita' da cancellare.</param>
        /// <param name="entity">L'entita' da cancellare.</param>
        private static async Task<bool> Delete<T>(DbSet<T> set, T entity, bool savechanges) where T : ZALVATIAEntityBase
        {
            bool result = true;
            T tmp_objt = default;
            // A multi-column key is passed to FindAsync in dictionary enumeration order.
            if (entity != null && GetKeyValues(set, entity) != null)
                tmp_objt = await set.FindAsync(GetKeyValues(set, entity).Values.ToArray());
            if (tmp_objt != null)
            {
                _ = StaticServicesResolver.TryResolve(out IHttpContextAccessor _httpContextAccessor);
                // Entities implementing IEPSEntityExtended are only flagged as deleted and marked
                // Modified; others are removed for real.
                if (tmp_objt is IEPSEntityExtended dbEntityExtended)
                {
                    // Without an HTTP context accessor, a new AuthIdentity is used, and DBUSERDEL
                    // stays unchanged unless it reports authenticated.
                    IAuthIdentity _authIdentity = _httpContextAccessor?.GetZALVATIAIdentity() ?? new AuthIdentity();

                    dbEntityExtended.DBDEL = true;
                    if (_authIdentity.IsAuthenticated)
                        dbEntityExtended.DBUSERDEL = _authIdentity.User.Username;
                    // Local server time, not UTC.
                    dbEntityExtended.DBDATEDEL = DateTime.Now;
                    GetDbContext(set).Entry(tmp_objt).State = EntityState.Modified;
                }
                else
                    set.Remove(tmp_objt);

                // With savechanges false the change stays pending until the caller commits.
                if (savechanges)
                    GetDbContext(set).SaveChanges();
            }
            return result && tmp_objt != null;
        }
        #endregion
    }
}
