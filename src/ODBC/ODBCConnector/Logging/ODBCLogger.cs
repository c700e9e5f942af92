/*
 * Static facade over one shared log4net logger, which Configure stores; calling Info or Fatal
 * before Configure dereferences a null logger.
 */
using System;
using log4net;

namespace Qlik.Connectors.Odbc.Logging
{
    public static class ODBCLogger
    {
        private static ILog log;

        public static void Configure(ILog log, string pipeName, bool debug, bool console) => ODBCLogger.log = log;

        public static void Info(string message) => log.Info(message);

        public static void Fatal(string message, Exception exception) => log.Fatal(message, exception);
    }
}
