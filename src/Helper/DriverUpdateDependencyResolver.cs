/*
 * Builds, once per process, the dependency-injection container that the driver update plugin
 * resolves its services from. InitializeDependencies registers handlers, utilities, the REST
 * client, the download manager and the custom-catalog services into a static ServiceCollection. It
 * then picks a consumer or commercial driver processor according to the sub-client type reported
 * by the central data store plugin, and builds the provider and caches it. Access is serialised by
 * a lock, so concurrent first callers share one provider. If the data store plugin cannot be
 * loaded, the collection is emptied, null is returned and nothing is cached.
 */
using Torritix.DCF.Plugin.Interface;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.ApplicationCore;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DownloadManager;
using Torritix.DordeTor.Client.RestFramework;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.API;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.BusinessLayer;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Processor;
using Torritix.DordeTor.Client.Plugin.Interface;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using Torritix.DordeTor.Client.Agent.CustomCatalogManager;
using Torritix.DordeTor.Client.Agent.CustomCatalogManager.Interface;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities.KeyCodeConverters;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper
{
    /// <summary>
    /// Driver update dependency resolver.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class DriverUpdateDependencyResolver
    {
        /// <summary>
        /// Guards the whole check-register-build sequence in InitializeDependencies.
        /// </summary>
        private static readonly object _syncObject = new object();

        /// <summary>
        /// ILogger instance.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DriverUpdateDependencyResolver));

        /// <summary>
        /// ServiceCollection object.
        /// </summary>
        private static ServiceCollection ServiceRegistryCollections { get; set; } = new ServiceCollection();

        /// <summary>
        /// IConfigurationRoot object.
        /// </summary>
        private static IConfigurationRoot _configuration;

        /// <summary>
        /// IConfigurationRoot object of the application settings.
        /// </summary>
        private static IConfigurationRoot _applicationConfiguration;

        /// <summary>
        /// Each read builds a fresh configuration from endPoints.json and overwrites
        /// _configuration, whereas ApplicationConfiguration below is built once and reused.
        /// </summary>
        public static IConfigurationRoot Configuration
        {
            get
            {
                _configuration = new ConfigurationBuilder().AddJsonFile("endPoints.json").Build();
                return _configuration;
            }
        }
        public static IConfigurationRoot ApplicationConfiguration
        {
            get
            {
                // Lazily loads applicationSettings.json on first access and returns the same
                // instance afterwards.
                if (_applicationConfiguration == null)
                {
                    _applicationConfiguration = new ConfigurationBuilder()
                        .AddJsonFile("applicationSettings.json")
                        .Build();
                }
                return _applicationConfiguration;
            }
        }
        /// <summary>
        /// IServiceProvider object.
        /// </summary>
        private static IServiceProvider _serviceProvider;

        /// <summary>
        /// Pluginresolver object.
        /// </summary>
        private static IPluginResolver _pluginResolver;
        /// <summary>
        /// Method to return service collection after registering the dependent library services.
        /// </summary>
        public static IServiceProvider InitializeDependencies
        {
            get
            {
                // The null check and the build both sit inside the lock, so two threads cannot
                // register the services twice or build two providers.
                lock (_syncObject)
                {
                    // A cached provider is returned unchanged, so the registrations below run only
                    // until the first successful build.
                    if (_serviceProvider != null)
                    {
                        return _serviceProvider;
                    }

                    Logger.Debug("Initialized required Dependencies.");
                    // Registered as IConfigurationRoot. Because Configuration is added under the
                    // same type later, a single GetService call for IConfigurationRoot returns
                    // that later endPoints.json instance, and this one is reached only by
                    // enumerating all registrations.
                    ServiceRegistryCollections.AddSingleton(ApplicationConfiguration);

                    // This locally created resolver is used only for the plugin lookup below. The
                    // container constructs its own PluginResolver singleton when one is first
                    // requested.
                    if (_pluginResolver == null)
                    {
                        _pluginResolver = new PluginResolver();
                    }

                    ServiceRegistryCollections.AddSingleton<IPluginResolver, PluginResolver>();
                    ServiceRegistryCollections.AddSingleton<IFlowManager, FlowManager>();
                    ServiceRegistryCollections.AddSingleton<IEncryptionDecryption, EncryptionDecryption>();
                    ServiceRegistryCollections.AddSingleton<ICsvReader, CsvReader>();
                    ServiceRegistryCollections.AddSingleton<IBsodHandler, BsodHandler>();
                    ServiceRegistryCollections.AddSingleton<IDbHandler, DbHandler>();
                    ServiceRegistryCollections.AddSingleton<IExternalHandler, ExternalHandler>();
                    ServiceRegistryCollections.AddSingleton<IScanResponseHandler, ScanResponseHandler>();                    
                    ServiceRegistryCollections.AddSingleton<IInstallResponseHandler, InstallResponseHandler>();
                    // Four IBaseHandler implementations are registered, so resolving
                    // IEnumerable<IBaseHandler> yields all four in registration order, while a
                    // single GetService returns DownloadInstallDriverApi, the last one added.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, PreCheckServiceApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DriverScanApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, CancelOperationApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DownloadInstallDriverApi>();
                    ServiceRegistryCollections.AddSingleton<IRegistryUtility, RegistryUtility>();
                    ServiceRegistryCollections.AddSingleton<IUploadLogsHandler, UploadLogsHandler>();
                    ServiceRegistryCollections.AddSingleton<IDriverModelUpdate, DriverModelUpdateHandler>();
                    ServiceRegistryCollections.AddSingleton<ICertificateUtility, CertificateUtility>();
                    ServiceRegistryCollections.AddRestClient();
                    ServiceRegistryCollections.AddSingleton<IHttpClientFactoryExtn, HttpClientFactoryExtn>();
                    ServiceRegistryCollections.AddDownloadManager();
                    ServiceRegistryCollections.AddSingleton<INetworkConnectionChecker, NetworkConnectionChecker>();
                    ServiceRegistryCollections.AddSingleton<IDriverUpdateKeyProvider, DriverUpdateKeyProvider>();
                    ServiceRegistryCollections.AddSingleton<ICustomCatalogUtility, CustomCatalogUtility>();
                    ServiceRegistryCollections.AddSingleton<ICustomCatalogHandler, CustomCatalogHandler>();
                    ServiceRegistryCollections.AddSingleton<ICustomCatalogDownloadService, CustomCatalogDownloadService>();
                    ServiceRegistryCollections.AddSingleton<ICustomCatalogKeyProvider, CustomCatalogKeyProvider>();
                    ServiceRegistryCollections.AddSingleton<IDriverImportanceReclassification, DriverImportanceReclassification>();
                    ServiceRegistryCollections.AddSingleton<IDriverReclassificationApi, DriverReclassificationApi>();
                    ServiceRegistryCollections.AddSingleton<IServiceWindowLauncher, ServiceWindowLauncher>();
                    ServiceRegistryCollections.AddSingleton<IDllImports, DllImports>();
                    ServiceRegistryCollections.AddSingleton<ISystemRestore, SystemRestore>();
                    ServiceRegistryCollections.AddSingleton<ISystemRestoreHandler, SystemRestoreHandler>();
                    ServiceRegistryCollections.AddSingleton<IProcessUtility, ProcessUtility>();
                    ServiceRegistryCollections.AddSingleton<IDependentPluginHelper, DependentPluginHelper>();
                    ServiceRegistryCollections.AddSingleton<IMessageRouterManager, MessageRouterManager>();

                    // The processor implementation depends on the central data store plugin, which
                    // must be resolvable for the current agent before the container can be built.
                    var internalPlugin = _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(ICentralDataStore));
                    if (internalPlugin is ICentralDataStore dataStore)
                    {
                        // Consumer sub-clients get ConsumerDriverProcessor; every other project
                        // type falls through to CommercialDriverProcessor.
                        if (dataStore.GetSubClientTypeAsync().GetAsyncResult() == EProjectType.Consumer)
                        {
                            ServiceRegistryCollections.AddSingleton<IDriverProcessor, ConsumerDriverProcessor>();
                        }
                        else
                        {
                            ServiceRegistryCollections.AddSingleton<IDriverProcessor, CommercialDriverProcessor>();
                        }
                    }
                    else
                    {
                        Logger.Error("Central Data Store plugin could not be loaded.");
                        // Clearing removes everything registered above, so a later call starts
                        // again from an empty collection instead of piling duplicate registrations
                        // onto the old ones.
                        ServiceRegistryCollections.Clear();
                        return null;
                    }

                    ServiceRegistryCollections.AddSingleton(Configuration);
                    ServiceRegistryCollections.AddSingleton<IMessageTracker, MessageTracker>();
                    // The message router adds its registrations to the same collection, so it must
                    // run before BuildServiceProvider or they would not be part of the container.
                    MessageRouterContainer.InitializeMessageRouter(ServiceRegistryCollections, new List<EClientSource>{EClientSource.DordeTorClient});
                    // Caching the built provider makes every later access skip registration
                    // entirely.
                    _serviceProvider = ServiceRegistryCollections.BuildServiceProvider();
                    return _serviceProvider;
                }
            }
        }
    }
}
