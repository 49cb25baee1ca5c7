using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using System;
using System.Collections.Generic;
namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper
{
    /// <summary>
    /// Carries the inputs of one driver update request as settable values, with no validation or
    /// initialisation here. The lists, URI and strings stay null until a caller sets them, so
    /// consumers must check before use.
    /// </summary>
    public class RequestWrapper
    {
        /// <summary>
        /// Gets or sets the request details.
        /// </summary>
        public RequestDetails RequestDetails { get; set; }

        /// <summary>
        /// Gets or sets the Session Id.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Gets or sets the Domain value
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Gets or sets the boolean value stating whether exist installer needs to invoked or not.
        /// </summary>
        public bool IsForce { get; set; }

        /// <summary>
        /// Gets or sets the catalog location.
        /// </summary>
        public Uri CatalogLocation { get; set; }

        /// <summary>
        /// Gets or sets list of DriverScanDetails
        /// </summary>
        public List<DriverScanDetails> DriverScanDetails { get; set; }

        /// <summary>
        /// Gets or sets list of InstallFileProgress
        /// </summary>
        public List<FileProgress> InstallFileProgress { get; set; }


        /// <summary>
        /// Gets or sets operation type
        /// </summary>
        public EDriverOperationCategory OperationType { get; set; }

        /// <summary>
        /// Gets or sets locale. Locale string is the answer to "what language does the user speak, and where do they live?"
        /// </summary>
        public string Locale { get; set; }

        /// <summary>
        /// Gets or sets DefaultSourceLocation
        /// </summary>
        public bool DefaultSourceLocation { get; set; }

        /// <summary>
        /// Gets or sets DriverScanStartTime
        /// </summary>
        public long DriverScanStartTime { get; set; }
    }
}
