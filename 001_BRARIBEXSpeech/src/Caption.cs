using System.Collections.Generic;
using Microsoft.CognitiveServices.Speech;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine.Scripting;

namespace BRARIBEX.Speech
{
    /// <summary>
    /// One caption as it goes to and comes from the caption hub (JSON). duration and offset keep
    /// the recognizer's strings; translation maps a language to its text.
    /// </summary>
    [Preserve]
    public class Caption
    {
        [Preserve]
        public string uid { get; set; }
        [Preserve]
        public string userName { get; set; }
        [Preserve]
        public string clientTs { get; set; }
        [Preserve]
        public bool isCompleted { get; set; }
        [Preserve]
        public string resultId { get; set; }
        [Preserve]
        public string resultReason { get; set; }
        [Preserve]
        public string text { get; set; }
        [Preserve]
        public string duration { get; set; }
        [Preserve]
        public string offset { get; set; }
        [Preserve]
        public Dictionary<string, string> translation { get; set; }
    }

    /// <summary>
    /// A speech-service cancellation (JSON): the reason, its error code and the details. Both
    /// enums are written by name and read by name or number.
    /// </summary>
    [Preserve]
    class AzureErrorRSP
    {
        [Preserve]
        [JsonConverter(typeof(StringEnumConverter))]
        public CancellationReason Reason { get; set; }
        [Preserve]
        [JsonConverter(typeof(StringEnumConverter))]
        public CancellationErrorCode Code { get; set; }
        [Preserve]
        public string ErrorDetails { get; set; }
    }
}
