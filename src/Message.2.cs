using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Base of every service reply; Error stays null on success, and unknown JSON fields land in
    /// AdditionalData instead of being dropped.
    /// </summary>
    public class Message
    {
        public string Error { get; set; }
        public string TitanKey { get; set; }
        /// <summary>
        /// Json.NET fills this dictionary with any member that has no matching property, and writes
        /// it back when serializing.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Nullable so a reply without a status can be told apart from status zero.
        /// </summary>
        public int? Status { get; set; }
    }

    public class ErrorData
    {
        public string description { get; set; }
        public string name { get; set; }
    }

    public class MessageType
    {
        public const string Send = "send";
        public const string Ping = "ping";
        public const string Pong = "pong";
        public const string Error = "error";
    }
}
