/*
 * Declares the contract that EFProvider implements: loading by key or by expressions, paged
 * loading and reordering, plus save and delete for single entities and lists.
 */
using ZALVATIA.Data.Core.EF.SQL;
using ZALVATIA.Data.Shared.EF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace ZALVATIA.Data.Core.EF
{
    public interface IEFProvider<T> where T : EFEntity
    {
        /// <summary>
        /// Exposes the underlying DbSet so callers can build their own queries.
        /// </summary>
        DbSet<T> Set { get; }

        #region Load

        /// <summary>
        /// Carica una singola entity in base alla chiave primaria.
        /// </summary>
        /// <param name="ID">Valore chiave primaria</param>
        /// <returns>Entity corrispondente all' ID</returns>
        T LoadSingle(int ID);

        /// <summary>
        /// Carica una singola entity in base alle chiave definite in un dictionary.
        /// </summary>
        /// <param name="keyvalues">Dictionary delle chiavi e relativi valori</param>
        /// <returns>Entity corrispondente</returns>
        T LoadSingle(IDictionary<string, object> keyvalues);

        T LoadSingle(IList<Expression<Func<T, bool>>> where);

        /// <summary>
        /// Ricarica una singola entity in base alla chiave primaria dalla sorgente dati.
        /// </summary>
        /// <param name="entity">Entity da ricaricare</param>
        /// <returns>Entity ricaricata</returns>
        T ReloadSingle(T entity);

        /// <summary>
        /// Factories for empty filter, SQL expression and order lists, to fill and pass back to
        /// Load.
        /// </summary>
        IList<Expression<Func<T, bool>>> GetExprList();
        IList<EFSQLExpression> GetSQLExprList();
        IList<string> GetOrdersList();

        IList<T> Load();

        /// <summary>
        /// Carica una lista di entity in base ad espressioni
        /// </summary>
        /// <param name="where">Lista di espressioni</param>
        /// <returns>Lista di entity corrispondenti</returns>
        IList<T> Load(IList<Expression<Func<T, bool>>> where);
        IList<T> Load(IList<string> where);
        IList<T> Load(IList<Expression<Func<T, bool>>> where, IList<string> orders);
        IList<T> Load(IList<string> where, IList<string> orders);

        /// <summary>
        /// Paged loads return the requested slice together with the total count of rows matching
        /// the filters.
        /// </summary>
        EFPagedResult<T> Load(IList<Expression<Func<T, bool>>> where, IList<string> orders, int Skip, int Take);
        EFPagedResult<T> Load(IList<string> where, IList<string> orders, int Skip, int Take);

        IQueryable<T> GetQueryable();
        /// <summary>
        /// In EFProvider this returns an in-memory queryable over the loaded entities, not a
        /// database query.
        /// </summary>
        IQueryable<T> ReloadQueryableEntities(IQueryable<T> q);
        /// <summary>
        /// In EFProvider, orders read "Property" or "Property asc|desc"; any second token other
        /// than ASC or ASCENDING sorts descending.
        /// </summary>
        IQueryable<T> ApplyOrdersQueryable(IQueryable<T> q, IList<string> orders);

        #endregion Load

        #region Save

        /// <summary>
        /// Salva una Entity all'interno del provider.
        /// </summary>
        /// <param name="entity">Entity da salvare</param>
        /// <returns>Entity aggiornata dell'id (solo in inserimento).</returns>
        T Save(T entity);

        IList<T> Save(IList<T> entities);

        #endregion Save

        #region Delete

        bool Delete(int ID);

        bool Delete(T entity);

        bool Delete(IList<int> IDs);

        bool Delete(IList<T> entities);

        #endregion Delete
    }
}
