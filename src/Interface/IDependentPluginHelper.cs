using Torritix.DCF.UA.Bradbury.API.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DownloadManager;
using Microsoft.VisualBasic;
using System.Linq;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Provides the dependent objects from patch to driver update plugin
    /// </summary>
    public interface IDependentPluginHelper
    {
        /// <summary>
        /// CentralDataStore interface reference
        /// </summary>
        ICentralDataStore CentralDataStore { get; }

        /// <summary>
        /// IPolicyManager interface reference
        /// </summary>
        IPolicyManager PolicyManager { get; }

        /// <summary>
        /// IFlowManager interface reference
        /// </summary>
        IFlowManager FlowManager { get; }

        /// <summary>
        /// IMyAccount instance gets assigned while initializing
        /// </summary>
        IMyAccount MyAccount { get; }

        /// <summary>
        /// INotificationManager instance gets assigned while initializing
        /// </summary>
        INotificationManager NotificationManager { get; }

        /// <summary>
        /// IMessageRouterManager instance gets assigned while initializing
        /// </summary>
        MessageRouter.IMessageRouterManager MessageRouterManager { get; }

        /// <summary>
        /// ExternalHandler instance gets assigned while initializing
        /// </summary>
        IExternalHandler ExternalHandler { get; }

        /// <summary>
        /// UploadLogsHandler instance gets assigned while initializing
        /// </summary>
        IUploadLogsHandler UploadLogsHandler { get; }

        /// <summary>
        /// DbHandler instance gets assigned while initializing
        /// </summary>
        IDbHandler DbHandler { get; }

        /// <summary>
        /// DriverProcessor instance gets assigned while initializing
        /// </summary>
        IDriverProcessor DriverProcessor { get; }

        /// <summary>
        /// CsvReader reference
        /// </summary>
        ICsvReader CsvReader { get; }

        /// <summary>
        /// Download manager handed to the driver update plugin along with the other dependencies.
        /// It is get-only here, so the implementing helper decides which instance the plugin
        /// receives. Unlike the other members, it has no note saying when it is assigned.
        /// </summary>
        IDownloadManager DownloadManager { get; }
    }
}
