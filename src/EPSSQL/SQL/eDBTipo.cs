/*
 * Lists database kinds and command result kinds; eDBTipo numbering differs from eSQLDBServerType,
 * so values don't map by number.
 */
namespace ZALVATIA.Data.Core.EPSSQL.SQL
{
    public enum eDBTipo
    {
        SQL_SERVER = 0,
        SQL_SERVER2012 = 1,
        MS_ACCESS = 2,
        MYSQL = 3,
        SQLITE = 4,
        SQL_SERVER2016 = 5
    }

    public enum eDBTipoRisultato
    {
        NONE = 0,
        SCALARE = 1,
        DATASET = 2
    }
}
