using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DownloadManager;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.ServiceRegistry;
using Microsoft.Extensions.DependencyInjection;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper
{
    /// <summary>
    /// Class which handles initialization and resolve dependent plugins for DriverUpdate plugin
    /// </summary>
    public class DependentPluginHelper : IDependentPluginHelper
    {
        /// <summary>
        /// Plugin Resolver
        /// </summary>
        private readonly IPluginResolver _pluginResolver;

        /// <summary>
        /// Driver Update plugin Dependency Resolver
        /// </summary>
        public DependentPluginHelper(IPluginResolver pluginResolver)
        {
            // Only the resolver is kept here; every property below looks up its dependency again
            // on each read, and nothing is cached. The store, policy and notification properties
            // ask this resolver for the plugin bound to DriverHelper.Instance.Agent at the time of
            // the read, and the "as" cast makes them return null instead of throwing when the
            // lookup yields nothing or an object of another type. A null resolver is accepted here
            // and only shows up as a NullReferenceException when one of those three properties is
            // read. The other properties do not use this field: they read from
            // DriverUpdateDependencyResolver.InitializeDependencies, where GetService returns null
            // for a type that is not registered.
            _pluginResolver = pluginResolver;
        }

        /// <summary>
        /// Dependent Plugin: Gets the central data store.
        /// </summary>
        /// <value>
        /// The central data store.
        /// </value>
        public ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        /// <summary>
        /// Dependent Plugin: Gets the policy manager.
        /// </summary>
        /// <value>
        /// The policy manager.
        /// </value>
        public IPolicyManager PolicyManager => _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(IPolicyManager)) as IPolicyManager;

        /// <summary>
        /// Dependent Plugin: Gets the notification manager.
        /// </summary>
        /// <value>
        /// The notification manager.
        /// </value>
        public INotificationManager NotificationManager => _pluginResolver.GetInternalPlugin(DriverHelper.Instance.Agent, typeof(INotificationManager)) as INotificationManager;

        /// <summary>
        /// Gets the flow manager dependency
        /// </summary>
        public IFlowManager FlowManager => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IFlowManager>();

        /// <summary>
        /// Gets the Message Router Manager dependency
        /// </summary>
        public IMessageRouterManager MessageRouterManager => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IMessageRouterManager>();

        /// <summary>
        /// Gets the "MyAccount" Object from the DI container.
        /// </summary>
        public IMyAccount MyAccount => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IMyAccount>();

        /// <summary>
        /// Retrieves report info and Support Case info while calling Upload Logs API.
        /// </summary>
        public IExternalHandler ExternalHandler => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IExternalHandler>();

        /// <summary>
        /// Handles upload logs workflows
        /// </summary>
        public IUploadLogsHandler UploadLogsHandler => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IUploadLogsHandler>();

        /// <summary>
        /// Performs the database operation
        /// </summary>
        public IDbHandler DbHandler => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IDbHandler>();

        /// <summary>
        /// Handler that does Consumer/Commercial Specific Driver Processing
        /// </summary>
        public IDriverProcessor DriverProcessor => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IDriverProcessor>();

        /// <summary>
        /// Reads the contents of a CSV file  as object
        /// </summary>
        public ICsvReader CsvReader => DriverUpdateDependencyResolver.InitializeDependencies.GetService<ICsvReader>();

        /// <summary>
        /// Performs Custom Download
        /// </summary>
        public IDownloadManager DownloadManager => DriverUpdateDependencyResolver.InitializeDependencies.GetService<IDownloadManager>();
    }
}
