/*
 * Declares the contracts between the SDK's command controller and a concrete connector, plus a few
 * defaults. These are connector metadata read from XML, an edit handler that picks its editor by
 * command, and a connection test that reports a failed open as a message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using Autofac.Features.AttributeFilters;
using Autofac.Features.Indexed;
using Qlik.Connectors.SDK.Common.Metadata;
using Qlik.Connectors.SDK.Common.Source;
using Qlik.Connectors.SDK.Common.Windows;

namespace Qlik.Connectors.SDK.Common.Source
{
    public interface ISourceConnection
    {
        IDbConnection Connection { get; }
        void Open(string connectString);
        void Close();
    }

    public interface ISourceMetadataService
    {
        IEnumerable<string> GetTables();
        IEnumerable<string> GetFields(string table);
    }

    public interface IConnectorSourceDataReaderFactory
    {
        IDataReader Create(string query);
    }
}

namespace Qlik.Connectors.SDK.Common.Metadata
{
    /// <summary>
    /// XmlSerializer maps this to &lt;ConnectorMetadata
    /// Name="..."&gt;&lt;ConnectionProperties&gt;&lt;Property&gt;Driver&lt;/Property&gt;&lt;Property&gt;Server&lt;/Property&gt;&lt;/ConnectionProperties&gt;&lt;/ConnectorMetadata&gt;,
    /// with Name as an attribute and each list entry as a Property element.
    /// </summary>
    public class ConnectorMetadata
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlArrayItem("Property")]
        public List<string> ConnectionProperties { get; set; }
    }
}

namespace Qlik.Connectors.SDK.Common.Factories
{
    public static class ConnectorMetadataFactory
    {
        /// <summary>
        /// XmlSerializer throws InvalidOperationException when the XML is malformed or its root
        /// element is not ConnectorMetadata.
        /// </summary>
        public static ConnectorMetadata Create(Stream stream) => (ConnectorMetadata)new XmlSerializer(typeof(ConnectorMetadata)).Deserialize(stream);
    }

    public interface IConnectionPropertiesFactory
    {
        string Create(string connectString);
    }

    public interface ICommandFactory
    {
        IDbCommand Create(IDbConnection connection, string commandText);
    }
}

namespace Qlik.Connectors.SDK.Common.Services
{
    public interface IConnectorMetadataService
    {
        ConnectorMetadata Metadata { get; }
    }

    /// <summary>
    /// KeyFilter makes Autofac inject the ConnectorMetadata registered under the key
    /// "ConnectorMetadata"; this works only when the service is registered with attribute
    /// filtering.
    /// </summary>
    public class ConnectorMetadataService([KeyFilter("ConnectorMetadata")] ConnectorMetadata metadata) : IConnectorMetadataService
    {
        public ConnectorMetadata Metadata => metadata;
    }

    public interface IQueryBuilderService
    {
        string BuildSelect(string table, IEnumerable<string> fields);
    }

    public interface IEditRequestHandler
    {
        string Edit(string command, string value);
    }

    public class DefaultEditRequestHandler(IIndex<string, IEditorController> editors) : IEditRequestHandler
    {
        /// <summary>
        /// QVX_EDIT_CONNECT uses the editor keyed ConnectionEditorController; every other command,
        /// QVX_EDIT_SELECT included, uses the one keyed SelectEditorController.
        /// </summary>
        public string Edit(string command, string value) =>
            editors[command == "QVX_EDIT_CONNECT" ? "ConnectionEditorController" : "SelectEditorController"].Edit(value);
    }

    public interface ITestConnectionService
    {
        string Test(string connectString);
    }

    public class DefaultTestConnectionService(ISourceConnection connection) : ITestConnectionService
    {
        /// <summary>
        /// Null means success. The test opens the shared source connection, so with
        /// OdbcConnectorSourceConnection a passing test leaves it open on the tested string and a
        /// failing one leaves it closed.
        /// </summary>
        public string Test(string connectString)
        {
            try
            {
                connection.Open(connectString);
                return null;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }
    }

    public interface IPropertiesEditingAdapter { }
    public class DefaultPropertiesEditingAdapter : IPropertiesEditingAdapter { }
    public interface ISourceConnectionFactory { }
    public class DefaultSourceConnectionFactory : ISourceConnectionFactory { }
    public interface ISelectPropertiesOverrider { }
    public class DefaultSelectPropertiesOverrider : ISelectPropertiesOverrider { }
    public interface IConnectorConfiguration { }
    public class ConnectorConfiguration : IConnectorConfiguration { }
    public abstract class EnvironmentManager { }
    public interface IFileManager { }
    public interface ISourceDataTypeMetadataService { }
    public interface IQueryParserService { }
}
