using System;

namespace ZALVATIA.Data.Core.EPSSQL.DBObjects
{
    /// <summary>
    /// A mapped column: its Name in the table, the Alias that entities, expressions and orders use,
    /// and its .NET Type.
    /// </summary>
    public class EPSSQLMapperField
    {
        public EPSSQLMapperField(string Name, string Alias, Type Type)
        {
            this.Name = Name;
            this.Alias = Alias;
            this.Type = Type;
        }

        public string Name { get; }
        public string Alias { get; }
        public Type Type { get; }
    }
}
