/*
 * Wire result of a remote step: a success flag and an explanatory message.
 */
using System.Runtime.Serialization;

namespace LorbeVan
{
    [DataContract]
    public class StatusInfo
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
