/*
 * Keeps one ODBC connection open for the connector. Open closes any previous connection, decrypts
 * the connect string and lets the properties factory reshape it. Connection is set only after the
 * driver opens it, so a failed Open leaves it null.
 */
using System.Data;
using System.Data.Odbc;
using Qlik.Connectors.SDK.Common.Encryption;
using Qlik.Connectors.SDK.Common.Factories;
using Qlik.Connectors.SDK.Common.Source;

namespace Qlik.Connectors.Odbc
{
    public class OdbcConnectorSourceConnection(IConnectionPropertiesFactory propertiesFactory, IEncryptionService encryptionService) : ISourceConnection
    {
        public IDbConnection Connection { get; private set; }

        public void Open(string connectString)
        {
            Close();
            var connection = new OdbcConnection(propertiesFactory.Create(encryptionService.Decrypt(connectString)));
            connection.Open();
            Connection = connection;
        }

        public void Close()
        {
            Connection?.Close();
            Connection = null;
        }
    }
}
