// Stand-in for Qlik's QVX library: a request from the engine and the connector's reply, one JSON line each.
using System.Collections.Generic;

namespace QlikView.Qvx.QvxLibrary
{
    public class QvxRequest
    {
        public string Command { get; set; }
        public List<string> Parameters { get; set; } = new List<string>();
    }

    public class QvxReply
    {
        public string Result { get; set; } = "QVX_OK";
        public List<string> OutputValues { get; set; } = new List<string>();
        public string ErrorMessage { get; set; }
    }
}
