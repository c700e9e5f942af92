// Stand-in for Qlik's QVX library logging: the members this connector and its tools call.
using System;
using System.Collections.Generic;
using log4net;

namespace QlikView.Qvx.QvxLibrary.Logging
{
    public enum LoggingLevel { Debug, Info, Error }

    public interface ILogger
    {
        void Log(Type type, LoggingLevel level, string message, Exception exception, IDictionary<string, string> additionalInfo = null);
        void Shutdown();
    }

    public static class QvxLogger
    {
        private static ILog log;

        public static void Configure(ILog log, string pipeName, bool debug, bool console) => QvxLogger.log = log;
    }
}
