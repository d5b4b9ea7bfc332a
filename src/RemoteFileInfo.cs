/*
 * Wire entry for one remote file: its name and last-write time, with no content.
 */
using System;
using System.Runtime.Serialization;

namespace LorbeVan
{
    [DataContract]
    public class RemoteFileInfo
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public DateTime LastWriteTime { get; set; }
    }
}
