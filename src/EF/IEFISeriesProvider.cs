/*
 * Declares loading entities from an ISeries source through EFSQLExpression filters and optional
 * EFSQLOrder sorts, returning queryables.
 */
using System.Collections.Generic;
using System.Linq;
using ZALVATIA.Data.Core.EF.SQL;
using ZALVATIA.Data.Shared.EF;

namespace ZALVATIA.Data.Core.EF
{
    public interface IEFISeriesProvider<T> where T : EFEntity
    {
        /// <summary>
        /// Carica una lista di entity in base ad espressioni
        /// </summary>
        /// <param name="Expression">Espressione</param>
        /// <returns>Lista di entity corrispondenti</returns>
        IQueryable<T> LoadFromISeries(EFSQLExpression Expression);
        IQueryable<T> LoadFromISeries(IList<EFSQLExpression> Expressions);
        /// <summary>
        /// Each EFSQLOrder yields "Property ASC" or "Property DESC" through getSQL.
        /// </summary>
        IQueryable<T> LoadFromISeries(IList<EFSQLExpression> Expressions, IList<EFSQLOrder> Orders);
    }
}
