using System.Data.Common;
using Qlik.Connectors.SDK.Common.Factories;

namespace Qlik.Connectors.Odbc.QvConnect
{
    public class OdbcConnectionPropertiesFactory : IConnectionPropertiesFactory
    {
        // Qlik's connect string names this connector as provider=...; the rest is the ODBC connection string.
        public string Create(string connectString)
        {
            // true selects ODBC rules, so braced values like Driver={PostgreSQL Unicode} parse;
            // keys match case-insensitively, so Provider goes too.
            var builder = new DbConnectionStringBuilder(true) { ConnectionString = connectString };
            builder.Remove("provider");
            return builder.ConnectionString;
        }
    }
}
