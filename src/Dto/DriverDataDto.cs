/*
 * Holds one driver entry of a reclassification exchange: its ID, the label sent as the original,
 * and the new label returned.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Dto
{
    [DataContract]
    public class DriverDataDto
    {
        [DataMember(Name = "driver_id")]
        [JsonPropertyName("driver_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string DriverId { get; set; }

        [DataMember(Name = "orig_label")]
        [JsonPropertyName("orig_label")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string OriginalLabel { get; set; }

        /// <summary>
        /// Null when building a request, so it is omitted from JSON written with System.Text.Json.
        /// </summary>
        [DataMember(Name = "new_label")]
        [JsonPropertyName("new_label")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string NewLabel { get; set; }
    }
}
