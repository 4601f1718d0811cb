/*
 * Defines the shared message base with error text, TitanKey and optional status, an error name and
 * description pair, and string constants for message kinds.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class Message
    {
        public string Error { get; set; }

        public string TitanKey { get; set; }

        /// <summary>
        /// Newtonsoft puts every incoming JSON property without a matching member here and writes
        /// these entries back out when serializing.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }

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
