/*
 * Answers JSON requests from a generic command: the "method" field picks either the connector
 * metadata or a connection test, and the answer comes back serialized as JSON. Any other method
 * throws, and the commands controller turns that into an error reply.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Connectors.SDK.Common.JSON;
using Qlik.Connectors.SDK.Common.Services;

namespace Qlik.Connectors.Odbc.JSON
{
    public class JsonRequestHandler(IConnectorMetadataService metadataService, ITestConnectionService testConnectionService) : IJsonRequestHandler
    {
        public string Handle(string request)
        {
            var json = JObject.Parse(request);
            switch ((string)json["method"])
            {
                case "getInfo":
                    return JsonConvert.SerializeObject(metadataService.Metadata);
                case "testConnection":
                    var message = testConnectionService.Test((string)json["connectionString"]);
                    // Test returns null on success, which gives ok true and a null message; a
                    // failure gives ok false with the exception text.
                    return JsonConvert.SerializeObject(new { ok = message == null, message });
                default:
                    throw new NotSupportedException($"Method {json["method"]} is not supported.");
            }
        }
    }
}
