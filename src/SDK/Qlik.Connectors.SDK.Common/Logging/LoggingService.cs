/*
 * Sets up log4net for the SDK. GetLog returns the logger named by the two static properties.
 * GetDefaultAppender builds either a debug appender or a rolling file appender under the common
 * application data folder's Qlik/Log, both using the pattern and header from the settings.
 * SdkLogger is a static facade that Configure must fill before use.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using QvOdbcConnector.Properties;

namespace Qlik.Connectors.SDK.Common.Logging
{
    public enum StandardL4NAppenders { QlikLogDirectory, DebugAppender }

    public static class LoggingService
    {
        public static string RepositoryName { get; set; }

        public static string LogName { get; set; }

        public static ILog GetLog() => LogManager.GetLogger(RepositoryName, LogName);

        public static IAppender GetDefaultAppender(StandardL4NAppenders appender)
        {
            var settings = Settings.Default;
            var layout = new PatternLayout(settings.LoggingFormat) { Header = settings.LogHeader + Environment.NewLine };
            if (appender == StandardL4NAppenders.DebugAppender)
                return new DebugAppender { Layout = layout };
            var fileAppender = new RollingFileAppender
            {
                Layout = layout,
                File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Qlik", "Log", "QvOdbcConnector.txt"),
                MaximumFileSize = settings.MaximumFileSize,
                MaxSizeRollBackups = settings.MaxSizeRollBackups,
                Threshold = LogManager.GetRepository(RepositoryName).LevelMap[settings.LoggingLevel]
            };
            // log4net applies these settings and opens the file only in ActivateOptions, so this
            // call must come after all properties are set.
            fileAppender.ActivateOptions();
            return fileAppender;
        }
    }

    public static class SdkLogger
    {
        private static ILog log;

        public static void Configure(ILog log, string pipeName, bool debug) => SdkLogger.log = log;

        public static void Info(string message) => log.Info(message);

        public static void Error(string message, Exception exception) => log.Error(message, exception);
    }
}
