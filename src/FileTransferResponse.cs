/*
 * Wire reply to a pushed file. ResponseStatus holds one of the FileTransfer status strings, and
 * CreateAt's meaning depends on that outcome.
 */
using System;
using System.Runtime.Serialization;

namespace LorbeVan
{
    [DataContract]
    public class FileTransferResponse
    {
        [DataMember]
        public DateTime CreateAt { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string ResponseStatus { get; set; }
    }
}
