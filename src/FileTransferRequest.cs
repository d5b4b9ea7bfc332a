/*
 * Wire message for one file in either direction: its name, the sender's last-write time, the whole
 * file as bytes, and a text message.
 */
using System;
using System.Runtime.Serialization;

namespace LorbeVan
{
    [DataContract]
    public class FileTransferRequest
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public DateTime LastWriteTime { get; set; }

        [DataMember]
        public byte[] Content { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
