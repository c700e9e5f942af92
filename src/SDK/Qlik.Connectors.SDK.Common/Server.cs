/*
 * Serves the engine as the client end of a named pipe. Each line read is one JSON QvxRequest,
 * which is published on the event aggregator; the reply stored by the QvxReply subscription is
 * written back as one JSON line. The loop ends when the engine closes the pipe or after
 * QVX_TERMINATE is answered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Newtonsoft.Json;
using QlikView.Qvx.QvxLibrary;
using Qlik.Connectors.SDK.Common.Logging;
using Qlik.Connectors.SDK.Common.Utilities.EventAggregator;

namespace Qlik.Connectors.SDK.Common
{
    public enum ExecutionMode { None, QvxServer }

    public class Server(IEventAggregator eventAggregator)
    {
        /// <summary>
        /// As the usage message says, the first two arguments are the host and the pipe. Each later
        /// argument becomes a property with a lower-cased name, split at its first '=', and a bare
        /// name maps to "true": host pipe Flag a=b=c gives flag → true and a → b=c. A repeated name
        /// makes ToDictionary throw.
        /// </summary>
        public static ExecutionMode GetExecutionInfo(string[] args, out Dictionary<string, string> properties)
        {
            properties = args.Skip(2).Select(arg => arg.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].ToLowerInvariant(), pair => pair.Length > 1 ? pair[1] : "true");
            return args.Length >= 2 ? ExecutionMode.QvxServer : ExecutionMode.None;
        }

        public int Run(ExecutionMode mode, Dictionary<string, string> properties, string pipeName, string hostName)
        {
            if (mode == ExecutionMode.None)
            {
                SdkLogger.Info("Start the connector with a host and a named pipe: QvOdbcConnector.exe <host> <pipe> [name=value ...]");
                return 1;
            }
            QvxReply reply = null;
            // With the shown EventAggregator this handler runs during Publish, so reply holds the
            // answer to the request just published.
            eventAggregator.Subscribe<QvxReply>(published => reply = published);
            SdkLogger.Info($"Serving {hostName} on pipe {pipeName}");
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect();
                var reader = new StreamReader(pipe);
                // AutoFlush sends each reply line at once; without it the engine would wait on a
                // buffered reply.
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var request = JsonConvert.DeserializeObject<QvxRequest>(line);
                    eventAggregator.Publish(request);
                    writer.WriteLine(JsonConvert.SerializeObject(reply));
                    // This is checked after writing, so the engine still receives the reply to
                    // QVX_TERMINATE.
                    if (request.Command == "QVX_TERMINATE") break;
                }
            }
            return 0;
        }
    }
}
