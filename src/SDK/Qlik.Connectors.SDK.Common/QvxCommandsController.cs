/*
 * Turns engine requests into replies. The constructor subscribes to QvxRequest on the event
 * aggregator and publishes a QvxReply for each one; with the shown EventAggregator, this happens
 * inside the sender's own Publish call. Execute routes each command, with only its first
 * parameter, to the connection, metadata, data reader, JSON or edit services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QlikView.Qvx.QvxLibrary;
using Qlik.Connectors.SDK.Common.JSON;
using Qlik.Connectors.SDK.Common.Logging;
using Qlik.Connectors.SDK.Common.Services;
using Qlik.Connectors.SDK.Common.Source;
using Qlik.Connectors.SDK.Common.Utilities.EventAggregator;

namespace Qlik.Connectors.SDK.Common
{
    public interface IQvxCommandsController { }

    public class QvxCommandsController : IQvxCommandsController
    {
        private readonly ISourceConnection connection;
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectorSourceDataReaderFactory dataReaderFactory;
        private readonly IJsonRequestHandler jsonRequestHandler;
        private readonly IEditRequestHandler editRequestHandler;

        public QvxCommandsController(IEventAggregator eventAggregator, ISourceConnection connection, ISourceMetadataService metadataService,
            IConnectorSourceDataReaderFactory dataReaderFactory, IJsonRequestHandler jsonRequestHandler, IEditRequestHandler editRequestHandler)
        {
            this.connection = connection;
            this.metadataService = metadataService;
            this.dataReaderFactory = dataReaderFactory;
            this.jsonRequestHandler = jsonRequestHandler;
            this.editRequestHandler = editRequestHandler;
            // Publishing the reply is how the answer reaches Server.Run, whose QvxReply
            // subscription stores it.
            eventAggregator.Subscribe<QvxRequest>(request => eventAggregator.Publish(Reply(request)));
        }

        private QvxReply Reply(QvxRequest request)
        {
            var reply = new QvxReply();
            try
            {
                // A request without parameters passes null. Execute may return a lazy sequence, so
                // queries actually run while AddRange enumerates it. Doing that inside the try
                // turns a bad query, such as SELEC * FROM customers, into an error reply instead
                // of letting the exception escape.
                var values = Execute(request.Command, request.Parameters.FirstOrDefault());
                if (values == null)
                    reply.Result = "QVX_UNKNOWN_COMMAND";
                else
                    reply.OutputValues.AddRange(values);
            }
            catch (Exception exception)
            {
                SdkLogger.Error($"{request.Command} failed.", exception);
                reply.Result = "QVX_UNKNOWN_ERROR";
                reply.ErrorMessage = exception.Message;
            }
            return reply;
        }

        /// <summary>
        /// Only the default case returns null, which means an unknown command. Commands that
        /// produce nothing, such as QVX_CONNECT or QVX_TERMINATE, return an empty array and are
        /// answered as a plain success.
        /// </summary>
        private IEnumerable<string> Execute(string command, string parameter)
        {
            switch (command)
            {
                case "QVX_CONNECT":
                    connection.Open(parameter);
                    break;
                case "QVX_GET_TABLES":
                    return metadataService.GetTables();
                case "QVX_GET_FIELDS":
                    return metadataService.GetFields(parameter);
                case "QVX_EXECUTE":
                    return Rows(parameter);
                case "QVX_GENERIC_COMMAND":
                    return new[] { jsonRequestHandler.Handle(parameter) };
                case "QVX_EDIT_CONNECT":
                case "QVX_EDIT_SELECT":
                    // Both edit commands share one handler, which picks the editor from the
                    // command name.
                    return new[] { editRequestHandler.Edit(command, parameter) };
                case "QVX_DISCONNECT":
                    connection.Close();
                    break;
                case "QVX_TERMINATE":
                    break;
                default:
                    return null;
            }
            return new string[0];
        }

        // The field names, then a line a row; DBNull writes as empty.
        private IEnumerable<string> Rows(string query)
        {
            // As an iterator, this opens the reader on first enumeration and disposes it when
            // enumeration ends, including when a read throws.
            using (var reader = dataReaderFactory.Create(query))
            {
                // The header line is produced before any Read, so a query with no rows still
                // yields its column names.
                yield return string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
                while (reader.Read())
                    yield return string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue));
            }
        }
    }
}
