/*
 * xUnit checks for request validation, file saving, wire serialization and embedded string
 * resources. Each test stands alone. The file test deletes its temp file in a finally block, and
 * the serialization test sends every wire type through DataContractSerializer to show that each
 * data member survives.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace LorbeVan.Tests
{
    public class FileTransferTests
    {
        #region Helper Methods
        /// <summary>
        /// Serializes to memory and reads the object back with DataContractSerializer, the
        /// serializer WCF uses by default, so a member without DataMember would come back as its
        /// default value.
        /// </summary>
        private static T RoundTrip<T>(T Value)
        {
            DataContractSerializer Serializer = new DataContractSerializer(typeof(T));
            using (MemoryStream Ms = new MemoryStream())
            {
                Serializer.WriteObject(Ms, Value);
                // Rewinds the stream; reading from the end position would find no data.
                Ms.Position = 0;
                return (T)Serializer.ReadObject(Ms);
            }
        }
        #endregion

        #region Tests
        [Fact]
        public void CheckFileTransferRequest_AcceptsOnlyANamedRequestWithContent()
        {
            FileTransferResponse Valid = FileTransfer.CheckFileTransferRequest(new FileTransferRequest() { FileName = "a.pdf", Content = new byte[] { 1 } });
            FileTransferResponse NoName = FileTransfer.CheckFileTransferRequest(new FileTransferRequest() { Content = new byte[] { 1 } });
            // Name set but Content null, so the third check fails, and the error reply still
            // echoes the name.
            FileTransferResponse NoContent = FileTransfer.CheckFileTransferRequest(new FileTransferRequest() { FileName = "a.pdf" });

            Assert.Equal(FileTransfer.RESPONSE_STATUS_VALID, Valid.ResponseStatus);
            Assert.Equal(FileTransfer.RESPONSE_STATUS_ERROR, NoName.ResponseStatus);
            Assert.False(string.IsNullOrEmpty(NoName.Message));
            Assert.Equal(FileTransfer.RESPONSE_STATUS_ERROR, NoContent.ResponseStatus);
            Assert.Equal("a.pdf", NoContent.FileName);
            Assert.False(string.IsNullOrEmpty(NoContent.Message));
        }

        [Fact]
        public void SaveFileStream_ReplacesTheFileAndKeepsTheSentDate()
        {
            // A random name avoids clashes between runs; SaveFileStream never looks at the
            // extension.
            string FilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdbxml");
            DateTime LastWriteTime = new DateTime(2020, 5, 6, 7, 8, 9);
            try
            {
                // Five bytes first, so the later three-byte check proves the old file was
                // truncated rather than partly overwritten.
                File.WriteAllBytes(FilePath, new byte[] { 9, 9, 9, 9, 9 });

                FileTransfer.SaveFileStream(FilePath, new MemoryStream(new byte[] { 1, 2, 3 }), LastWriteTime);

                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(FilePath));
                // Compared in local time; File.SetLastWriteTime and File.GetLastWriteTime both
                // work in local time.
                Assert.Equal(LastWriteTime, File.GetLastWriteTime(FilePath));
            }
            finally
            {
                File.Delete(FilePath);
            }
        }

        [Fact]
        public void WireTypes_KeepEveryMemberOverTheWire()
        {
            DateTime When = new DateTime(2021, 1, 2, 3, 4, 5);

            // Every member gets a non-default value, so any member dropped in serialization shows
            // up as a mismatch.
            FileTransferRequest Request = RoundTrip(new FileTransferRequest() { FileName = "a.pdf", LastWriteTime = When, Content = new byte[] { 4, 5 }, Message = "m" });
            FileTransferResponse Response = RoundTrip(new FileTransferResponse() { CreateAt = When, FileName = "a.pdf", Message = "m", ResponseStatus = FileTransfer.RESPONSE_STATUS_SUCCESS });
            RemoteFileInfo Remote = RoundTrip(new RemoteFileInfo() { FileName = "a.pdf", LastWriteTime = When });
            StatusInfo Status = RoundTrip(new StatusInfo() { Success = true, Message = "m" });

            // Object arrays compare element by element, which checks several members in one
            // assertion.
            Assert.Equal(new object[] { "a.pdf", When, "m" }, new object[] { Request.FileName, Request.LastWriteTime, Request.Message });
            Assert.Equal(new byte[] { 4, 5 }, Request.Content);
            Assert.Equal(new object[] { When, "a.pdf", "m", FileTransfer.RESPONSE_STATUS_SUCCESS }, new object[] { Response.CreateAt, Response.FileName, Response.Message, Response.ResponseStatus });
            Assert.Equal(new object[] { "a.pdf", When }, new object[] { Remote.FileName, Remote.LastWriteTime });
            Assert.Equal(new object[] { true, "m" }, new object[] { Status.Success, Status.Message });
        }

        [Fact]
        public void Resources_EveryMessageLoadsFromTheAssembly()
        {
            // The true argument makes GetType throw if the class is missing, so a renamed
            // resources class fails the test outright.
            Type ResourcesType = typeof(FileTransfer).Assembly.GetType("LorbeVan.Properties.Resources", true);
            // The resource accessors are looked up as non-public statics, and only string-typed
            // properties are kept.
            PropertyInfo[] Messages = ResourcesType.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)).ToArray();

            // Pins the number of string resources, so adding or removing one means updating this
            // count.
            Assert.Equal(20, Messages.Length);
            foreach (PropertyInfo Message in Messages)
            {
                // The property name is the failure message, identifying which resource came back
                // empty.
                Assert.False(string.IsNullOrEmpty((string)Message.GetValue(null)), Message.Name);
            }
        }
        #endregion
    }
}
