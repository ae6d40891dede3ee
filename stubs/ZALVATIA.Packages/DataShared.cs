// Stand-in for the maker's package ZALVATIA.Data.Shared (not served): only the members ZALVATIA.Data.Core calls.
using System;
using System.Collections.Generic;

namespace ZALVATIA.Data.Shared.EF
{
    public abstract class EFEntity
    {
    }

    public interface IEFEntityLogical
    {
        string DBUSERINS { get; set; }
        DateTime? DBDATEINS { get; set; }
        string DBUSERUPD { get; set; }
        DateTime? DBDATEUPD { get; set; }
        bool DBDEL { get; set; }
        string DBUSERDEL { get; set; }
        DateTime? DBDATEDEL { get; set; }

        /// <summary>
        /// Takes the stored stamps and deletion flag over from source.
        /// </summary>
        void CopyLogicalProperties(IEFEntityLogical source);
    }

    public abstract class EFEntityLogical : EFEntity, IEFEntityLogical
    {
        public string DBUSERINS { get; set; }
        public DateTime? DBDATEINS { get; set; }
        public string DBUSERUPD { get; set; }
        public DateTime? DBDATEUPD { get; set; }
        public bool DBDEL { get; set; }
        public string DBUSERDEL { get; set; }
        public DateTime? DBDATEDEL { get; set; }

        public void CopyLogicalProperties(IEFEntityLogical source)
        {
            DBUSERINS = source.DBUSERINS;
            DBDATEINS = source.DBDATEINS;
            DBUSERUPD = source.DBUSERUPD;
            DBDATEUPD = source.DBDATEUPD;
            DBDEL = source.DBDEL;
            DBUSERDEL = source.DBUSERDEL;
            DBDATEDEL = source.DBDATEDEL;
        }
    }

    public class EFPagedResult<T>
    {
        public EFPagedResult(IList<T> items, int total)
        {
            Items = items;
            Total = total;
        }

        public IList<T> Items { get; }
        public int Total { get; }
    }
}

namespace ZALVATIA.Data.Shared.Entities
{
    public abstract class ZALVATIAEntityBase
    {
    }
}

namespace ZALVATIA.Data.Shared.Entities.Interfaces
{
    public interface IEPSEntityExtended
    {
        string DBUSERINS { get; set; }
        DateTime? DBDATEINS { get; set; }
        string DBUSERUPD { get; set; }
        DateTime? DBDATEUPD { get; set; }
        bool DBDEL { get; set; }
        string DBUSERDEL { get; set; }
        DateTime? DBDATEDEL { get; set; }
    }
}
