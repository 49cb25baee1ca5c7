/*
 * Carries the reclassification request and response: the driver list plus software and model
 * version strings, each mapped to snake_case names for both DataContract and System.Text.Json
 * serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Dto
{
    [DataContract]
    public class DriveImportanceReclassificationDto
    {
        /// <summary>
        /// Null values are left out when writing JSON, so a request without versions sends only the
        /// data list.
        /// </summary>
        [DataMember(Name = "data")]
        [JsonPropertyName("data")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public IList<DriverDataDto> Drivers { get; set; }

        [DataMember(Name = "software_version")]
        [JsonPropertyName("software_version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string SoftwareVersion { get; set; }

        [DataMember(Name = "model_version")]
        [JsonPropertyName("model_version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string ModelVersion { get; set; }
    }
}
