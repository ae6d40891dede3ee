/*
 * Builds one ORDER BY term from a property name and a direction, resolving the name through a
 * mapper when one is given.
 */
namespace ZALVATIA.Data.Core.EPSSQL.SQL
{
    using ZALVATIA.Data.Core.EPSSQL.DBObjects;

    public class EPSSQLOrder
    {
        private string _PropertyName;
        private EPSSQLOrder.eOrderType _OrderType;

        public static EPSSQLOrder Order(string PropertyName, EPSSQLOrder.eOrderType OrderType) => new EPSSQLOrder()
        {
            _PropertyName = PropertyName,
            _OrderType = OrderType
        };

        internal string getSQL(EPSSQLMapper Mapper) => this.getSQL(Mapper, false);

        /// <summary>
        /// With a null mapper the name is used verbatim; UseAlias selects the column alias instead
        /// of the column. For example, Name with DESC gives Name DESC.
        /// </summary>
        internal string getSQL(EPSSQLMapper Mapper, bool UseAlias) => string.Format("{0} {1}", Mapper == null ? this._PropertyName : (!UseAlias ? Mapper.nameAsSQLColumn(this._PropertyName) : Mapper.nameAsSQLColumnAlias(this._PropertyName)), this._OrderType == EPSSQLOrder.eOrderType.ASC ? "ASC" : "DESC");

        internal string getSQL() => this.getSQL(null);

        public enum eOrderType
        {
            ASC,
            DESC,
        }
    }
}
