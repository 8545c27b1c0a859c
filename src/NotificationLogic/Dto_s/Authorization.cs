/*
 * Holds the parameters of the "Authentication" JSON-RPC call. Newtonsoft.Json writes it as a
 * terminal group id plus a nested terminal object carrying that terminal's id and name.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.NotificationLogic.Dto_s {
    public class Authorization
    {
        public Authorization(Guid terminalGroupId, Terminal terminal)
        {
            TerminalGroupId = terminalGroupId;
            Terminal = terminal;
        }

        [JsonProperty(PropertyName = "terminalGroupId")]
        public Guid TerminalGroupId { get; set; }

        [JsonProperty(PropertyName = "terminal")]
        public Terminal Terminal { get; set; }
    }

    public class Terminal
    {
        public Terminal(Guid terminalId, string terminalName)
        {
            TerminalId = terminalId;
            TerminalName = terminalName;
        }

        /// <summary>
        /// The terminal's fields are written as capitalized "Id" and "Name", unlike the lowercase
        /// names on the outer object.
        /// </summary>
        [JsonProperty(PropertyName = "Id")]
        public Guid TerminalId { get; set; }

        [JsonProperty(PropertyName = "Name")]
        public string TerminalName { get; set; }
    }
}
