/*
 * Starts the connector process. It reads the execution mode, host name and pipe name from the
 * command line, sets up the log4net loggers and may copy a certificate file. It then builds an
 * Autofac container and hands control to the resolved Server, whose Run result becomes the process
 * exit code. The order of steps matters: loggers come first so that later failures can be logged,
 * and the metadata path is set before Configure reads it while registering services. An exception
 * thrown while choosing metadata, building the container or running the server is logged and
 * becomes exit code 1.
 */
using System;
using Autofac;
using Qlik.Connectors.Odbc;
using System.Collections.Generic;
using Qlik.Connectors.Odbc.Services;
using Qlik.Connectors.Odbc.Logging;
using Qlik.Connectors.Odbc.JSON;
using Qlik.Connectors.Odbc.QvConnect;
using Qlik.Connectors.Odbc.Windows;
using Qlik.Connectors.SDK.Common;
using Qlik.Connectors.SDK.Common.JSON;
using Qlik.Connectors.SDK.Common.Source;
using Qlik.Connectors.SDK.Common.Utilities.EventAggregator;
using Qlik.Connectors.SDK.Common.Encryption;
using Qlik.Connectors.SDK.Common.Logging;
using Qlik.Connectors.SDK.Common.Windows.Connection;
using System.IO;
using System.Reflection;
using System.Windows;
using Autofac.Features.AttributeFilters;
using Autofac.Features.ResolveAnything;
using Qlik.Connectors.SDK.Common.Factories;
using Qlik.Connectors.SDK.Common.Metadata;
using Qlik.Connectors.SDK.Common.Services;
using Qlik.Connectors.SDK.Common.Windows;
using log4net;
using log4net.Appender;
using log4net.Core;
using Qlik.Connectors.SDK.Common.Windows.Select;
using QvOdbcConnector.Properties;
using Logger = log4net.Repository.Hierarchy.Logger;
using QlikViewLogging = QlikView.Qvx.QvxLibrary.Logging;

namespace QvOdbcConnector
{
    /// <summary>
    /// Entry point and composition root, holding only static members.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Name of the embedded metadata resource. Main sets it before calling Configure, which
        /// loads the resource by this name, so it must not be read before that assignment.
        /// </summary>
        static string connectorMetadataPath;

        /// <summary>
        /// Key looked up in the parsed properties. Any value other than the exact, case-sensitive
        /// string "false" selects the empty metadata: "true", "False" or "" all pick
        /// ConnectorMetadataEmpty.xml, while a missing key or "false" picks ConnectorMetadata.xml.
        /// </summary>
        private const String useEmptyConfiguration = "emptyconfiguration";

        [STAThread]
        public static int Main(string[] args)
        {
            Dictionary<String, string> properties;

            // Fills properties from the arguments. The dictionary is read below to choose the
            // metadata and is passed on unchanged to Server.Run.
            var executionMode = Server.GetExecutionInfo(args, out properties);

            // Arguments are positional: the first is the host name and the second is the pipe
            // name. With a single argument, hostName is set and pipeName stays null. With no
            // arguments, both are null.
            var pipeName = args.Length >= 2 ? args[1] : null;
            var hostName = args.Length >= 1 ? args[0] : null;

            // Runs before anything else logs, so that the pipe name is already in the global log
            // context for every later entry.
            InitializeLoggers(pipeName);

            // Catches exceptions that escape the try block below, including those on other
            // threads, so they are still written to the connector log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Called outside the try block. It does not need the catch below because it handles
            // its own exceptions.
            CopyRedshiftSSLCert();
            try
            {
                connectorMetadataPath = (properties.ContainsKey(useEmptyConfiguration) && properties[useEmptyConfiguration] != "false") ? "Qlik.Connectors.Odbc.ConnectorMetadataEmpty.xml" : "Qlik.Connectors.Odbc.ConnectorMetadata.xml";

                ODBCLogger.Info("Configuring connector");


                // The lambda registered below captures this variable, not its current value.
                // Resolving IContainer therefore returns the container assigned after Build.
                // Configure, however, receives the null value the variable holds at that point.
                IContainer container = null;
                var containerBuilder = new ContainerBuilder();

                // Allows us to receive a pre-configured container.
                containerBuilder.Register(c => container).As<IContainer>().SingleInstance();

                // Configures the container and all types.
                Configure(containerBuilder, container);

                // Enables auto-resolution of unregistered types
                // so that we can use automatic constructor injection
                containerBuilder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());

                // Builds the container wiith the registered types
                container = containerBuilder.Build();

                // Resolve these two ahead of time because it must be resolved before QvxCommandsController constructs
                container.Resolve<IEventAggregator>();
                // Both are registered per lifetime scope and resolved here from the root
                // container. The IEventAggregator created first is therefore the same instance
                // later injected into the controller and everything else resolved from the root.
                container.Resolve<IQvxCommandsController>();

                ODBCLogger.Info("Running server");

                // The value returned by Run becomes the process exit code. Control only reaches
                // the final return if something in this block throws.
                return container.Resolve<Server>().Run(executionMode, properties, pipeName, hostName);
            }
            catch (Exception exception)
            {
                // GetBaseException logs the innermost cause. A failure wrapped by other
                // exceptions, such as one raised inside a constructor while the container resolves
                // a service, is therefore reported by its own message.
                ODBCLogger.Fatal("Unhandled exception.", exception.GetBaseException());
            }
            // Exit code 1 is returned only after a caught exception.
            return 1;
        }

        /// <summary>
        /// ExceptionObject may be something other than an Exception. In that case the "as" cast
        /// gives null and only the message is logged.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ODBCLogger.Fatal("Unhandled exception.", e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Copies a certificate file between two fixed paths, but only when an environment variable
        /// is set to "true". The check ignores case, so "TRUE" also enables the copy. An unset or
        /// empty variable skips it.
        /// </summary>
        private static void CopyRedshiftSSLCert()
        {
            var log = LoggingService.GetLog();
            string redshiftAllowSSLDataEnv = Environment.GetEnvironmentVariable("CONNFF_REDSHIFT_SSLCERT");
            if (!String.IsNullOrEmpty(redshiftAllowSSLDataEnv) && string.Equals(redshiftAllowSSLDataEnv, "true", StringComparison.OrdinalIgnoreCase))
            {
                String source = @"/opt/qlik/redshift/lib/root.1";
                String destination = @"/opt/qlik/redshift/lib/root.crt";
                try
                {
                    // A missing source file is skipped without any log entry.
                    if (File.Exists(source))
                    {
                        // The overwrite flag replaces a destination file left by an earlier run
                        // instead of throwing.
                        File.Copy(source, destination, true);
                        log.InfoFormat("Succesfully copied file from {0} to {1} ", source, destination);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so startup carries on without the
                    // copy.
                    log.Error("Error while copying Redshift Cert file.", ex);
                }
            }
        }

        /// <summary>
        /// Creates a dedicated log4net repository with three loggers: one for the connector, one
        /// for the data exchange library and one for the SDK. It attaches the same file and debug
        /// appenders to each and records the repository and logger names in LoggingService so other
        /// code can find them.
        /// </summary>
        private static void InitializeLoggers(string pipeName)
        {
            String repository = "odbcconnectorrepo";

            // Get assembly version
            var productVersion = global::System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;

            // Set contextual log properties
            GlobalContext.Properties["datasource"] = "ODBC";
            // GlobalContext values apply to every logger. They fill the %property{hostname},
            // %property{pipeName} and %property{productVersion} fields of the logging pattern. A
            // null pipe name is stored as given.
            GlobalContext.Properties["hostname"] = Environment.MachineName;
            GlobalContext.Properties["pipeName"] = pipeName;
            GlobalContext.Properties["productVersion"] = productVersion;

            // Initialize Log Repository
            LogManager.CreateRepository(repository);

            // Configure Common Loggers
            var connectorLogger = LogManager.GetLogger(repository, "ODBC");
            // All three loggers live in the same repository, so marking it as configured below
            // affects all of them.
            var qvxLogger = LogManager.GetLogger(repository, "QVX");
            var sdkLogger = LogManager.GetLogger(repository, "SDK");

            // Specify repository name for autodetection
            LoggingService.RepositoryName = repository;
            
            // Each wrapper is configured with its own log4net logger and the pipe name before any
            // appenders are added.
            QlikViewLogging.QvxLogger.Configure(qvxLogger, pipeName, false, false);
            SdkLogger.Configure(sdkLogger, pipeName, false);
            ODBCLogger.Configure(connectorLogger, pipeName, false, true);


            // One appender instance is shared by all three loggers, so their entries go to the
            // same file and debug output. log4net treats a hierarchy repository as disabled until
            // Configured is true, which is why the repository is marked after the appenders are
            // added.
            var appender = LoggingService.GetDefaultAppender(StandardL4NAppenders.QlikLogDirectory);
            var debugAppender = LoggingService.GetDefaultAppender(StandardL4NAppenders.DebugAppender);

            ((Logger)((ILoggerWrapper)qvxLogger).Logger).AddAppender(appender);
            ((Logger)((ILoggerWrapper)qvxLogger).Logger).AddAppender(debugAppender);
            ((Logger)((ILoggerWrapper)qvxLogger).Logger).Repository.Configured = true;

            ((Logger)((ILoggerWrapper)sdkLogger).Logger).AddAppender(appender);
            ((Logger)((ILoggerWrapper)sdkLogger).Logger).AddAppender(debugAppender);
            ((Logger)((ILoggerWrapper)sdkLogger).Logger).Repository.Configured = true;

            ((Logger)((ILoggerWrapper)connectorLogger).Logger).AddAppender(appender);
            ((Logger)((ILoggerWrapper)connectorLogger).Logger).AddAppender(debugAppender);
            ((Logger)((ILoggerWrapper)connectorLogger).Logger).Repository.Configured = true;

            // Specify LogName for autodetection
            LoggingService.LogName = ((Logger)((ILoggerWrapper)connectorLogger).Logger).Name;
        }

        /// <summary>
        /// Configure all dependcies used by connector.
        /// </summary>
        /// <param name="containerBuilder"></param>
        /// <param name="container"></param>
        private static void Configure(ContainerBuilder containerBuilder, IContainer container)
        {
            //Load connector Metadata
            var connectorMetadata = ConnectorMetadataFactory.Create(Assembly.GetAssembly(typeof(OdbcConnectorSourceConnection)).GetManifestResourceStream(connectorMetadataPath));
            // Registered under the key "ConnectorMetadata". The WithAttributeFiltering call on
            // ConnectorMetadataService lets a constructor parameter marked with a matching key
            // filter receive this instance. If the chosen resource name is not embedded,
            // GetManifestResourceStream returns null, which is what Create receives.
            containerBuilder.RegisterInstance(connectorMetadata).Keyed<ConnectorMetadata>("ConnectorMetadata");

            // Core Server
            containerBuilder.RegisterType<Server>();

            // Attribute Based Services
            containerBuilder.RegisterType<ConnectorMetadataService>().As<IConnectorMetadataService>().WithAttributeFiltering();
            containerBuilder.RegisterType<OdbcQueryBuilderService>().As<IQueryBuilderService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultPropertiesEditingAdapter>().As<IPropertiesEditingAdapter>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultEditRequestHandler>().As<IEditRequestHandler>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultSourceConnectionFactory>().As<ISourceConnectionFactory>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<DefaultTestConnectionService>().As<ITestConnectionService>().InstancePerLifetimeScope();

            // Connection Editors
            containerBuilder.RegisterType<DefaultEditorController>().As<IEditorController>().Keyed<IEditorController>("ConnectionEditorController").InstancePerLifetimeScope();
            // The same controller type is registered under a second key. Each key can be resolved
            // separately.
            containerBuilder.RegisterType<DefaultEditorController>().As<IEditorController>().Keyed<IEditorController>("SelectEditorController").InstancePerLifetimeScope();
            // InstancePerDependency creates a new dialog on every resolve. The connection dialog
            // below is instead shared within a lifetime scope.
            containerBuilder.RegisterType<SelectBuilderDialog>().As<Window>().Keyed<Window>("SelectBuilderDialog").InstancePerDependency();

            // Specific Service Implementations
            containerBuilder.RegisterType<OdbcEnvironmentManager>().As<EnvironmentManager>().InstancePerLifetimeScope();
            // Per-lifetime-scope services resolved from the root container behave as one shared
            // instance for the whole process.
            containerBuilder.RegisterType<ConnectorConfiguration>().As<IConnectorConfiguration>().InstancePerLifetimeScope();

            // An ISourceConnection is used by different services to perform query related operations
            containerBuilder.RegisterType<OdbcConnectionPropertiesFactory>().As<IConnectionPropertiesFactory>().InstancePerLifetimeScope();
            // The source connection is scoped like the services that use it, so everything
            // resolved within one scope shares one connection object.
            containerBuilder.RegisterType<OdbcConnectorSourceConnection>().As<ISourceConnection>().InstancePerLifetimeScope();

            // JsonRequestHandler
            containerBuilder.RegisterType<JsonRequestHandler>().As<IJsonRequestHandler>().InstancePerLifetimeScope();

            // Domain Services
            containerBuilder.RegisterType<OdbcQueryParserService>().As<IQueryParserService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcMetadataService>().As<ISourceMetadataService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcConnectionDataReaderFactory>().As<IConnectorSourceDataReaderFactory>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<OdbcDataTypeMetadataService>().As<ISourceDataTypeMetadataService>().InstancePerLifetimeScope();
            containerBuilder.RegisterType<CommandFactory>().As<ICommandFactory>().InstancePerLifetimeScope();
            // No lifetime is given, so Autofac's default applies and a new driver service is
            // created for each resolve.
            containerBuilder.RegisterType<OdbcDriverService>();

            //Managers
            containerBuilder.RegisterType<OdbcFileManager>().As<IFileManager>().SingleInstance();

            // Registered as its concrete type only, so it is resolved by that type and not through
            // an interface.
            containerBuilder.RegisterType<TableInfoCacheService>().InstancePerLifetimeScope();

            // Select-specific services
            containerBuilder.RegisterType<DefaultSelectPropertiesOverrider>().As<ISelectPropertiesOverrider>().InstancePerLifetimeScope();
            // The view model and the dialog share the same lifetime scope, so a dialog resolved
            // within a scope gets that scope's view model.
            containerBuilder.RegisterType<ConnectionDialogViewModel>().As<IConnectionDialogViewModel>().InstancePerLifetimeScope();
            // Keyed "ConnectionDialog", so a consumer asking for a Window must name this key, or
            // "SelectBuilderDialog", to choose between the two.
            containerBuilder.RegisterType<EditConnectionDialog>().As<Window>().Keyed<Window>("ConnectionDialog").InstancePerLifetimeScope();

            // Registered after DefaultEditorController under the same key. Autofac returns the
            // last registration, so resolving "ConnectionEditorController", or an unkeyed
            // IEditorController, yields this custom controller.
            containerBuilder.RegisterType<CustomConnectionEditorController>().As<IEditorController>().Keyed<IEditorController>("ConnectionEditorController").InstancePerLifetimeScope();

            // Event Aggregator
            containerBuilder.RegisterType<EventAggregator>().As<IEventAggregator>().InstancePerLifetimeScope();

            // Qvx Commands Controller
            containerBuilder.RegisterType<QvxCommandsController>().As<IQvxCommandsController>().InstancePerLifetimeScope();

            // Encryption service, this dummy implementation works because the ODBC connector does not use rsa encrypted data
            containerBuilder.RegisterType<DummyEncryptionService>().As<IEncryptionService>().InstancePerLifetimeScope();
        }
    }
}
