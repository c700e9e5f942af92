/*
 * Supplies the ODBC side of the SDK's source contracts: table and field lists, data readers, and
 * quoted SELECT text for a chosen table. Readers come from the injected factory;
 * OdbcConnectionDataReaderFactory runs each query as a command on ISourceConnection.Connection,
 * which must already be open.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Qlik.Connectors.SDK.Common.Factories;
using Qlik.Connectors.SDK.Common.Services;
using Qlik.Connectors.SDK.Common.Source;

namespace Qlik.Connectors.Odbc.Services
{
    // Mono's OdbcConnection.GetSchema lacks its metadata resource: tables and fields are read with plain selects.
    public class OdbcMetadataService(IConnectorSourceDataReaderFactory dataReaderFactory) : ISourceMetadataService
    {
        /// <summary>
        /// As an iterator, this runs the query only when the result is first enumerated and keeps
        /// the reader open until enumeration ends. Names come back sorted as schema.table, such as
        /// public.customers, with the catalog schemas left out.
        /// </summary>
        public IEnumerable<string> GetTables()
        {
            using (var reader = dataReaderFactory.Create("SELECT table_schema || '.' || table_name FROM information_schema.tables " +
                "WHERE table_schema NOT IN ('information_schema', 'pg_catalog') ORDER BY 1"))
                while (reader.Read())
                    yield return reader.GetString(0);
        }

        /// <summary>
        /// The always-false condition returns no rows but still exposes the columns. ToList reads
        /// the names before the using block disposes the reader, which a lazy Select would read too
        /// late.
        /// </summary>
        public IEnumerable<string> GetFields(string table)
        {
            using (var reader = dataReaderFactory.Create($"SELECT * FROM {table} WHERE 1 = 0"))
                return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
        }
    }

    public class OdbcConnectionDataReaderFactory(ISourceConnection connection, ICommandFactory commandFactory) : IConnectorSourceDataReaderFactory
    {
        public IDataReader Create(string query) => commandFactory.Create(connection.Connection, query).ExecuteReader();
    }

    public class CommandFactory : ICommandFactory
    {
        public IDbCommand Create(IDbConnection connection, string commandText)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            return command;
        }
    }

    public class OdbcQueryBuilderService : IQueryBuilderService
    {
        /// <summary>
        /// Every field and each dot-separated part of the table name is double-quoted:
        /// public.customers with id and name gives SELECT "id", "name" FROM "public"."customers".
        /// </summary>
        public string BuildSelect(string table, IEnumerable<string> fields) =>
            $"SELECT {string.Join(", ", fields.Select(Quote))} FROM {string.Join(".", table.Split('.').Select(Quote))}";

        private static string Quote(string name) => "\"" + name + "\"";
    }

    public class OdbcEnvironmentManager : EnvironmentManager { }
    public class OdbcFileManager : IFileManager { }
    public class OdbcDataTypeMetadataService : ISourceDataTypeMetadataService { }
    public class OdbcQueryParserService : IQueryParserService { }
    public class OdbcDriverService { }
    public class TableInfoCacheService { }
}
