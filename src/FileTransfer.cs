/*
 * Validates incoming transfer requests and writes received file data to disk.
 * CheckFileTransferRequest tests the request in order: null, blank name, null content. The first
 * failure gives an Error reply stamped with the current time; otherwise the reply is Valid and
 * carries the request's own last-write time. SaveFileStream replaces the target file with the
 * stream's bytes, then stamps it with the sender's date instead of the save time.
 */
using System;
using System.IO;

namespace LorbeVan
{
    public static class FileTransfer
    {
        #region Constants
        public const string RESPONSE_STATUS_VALID = "Valid";
        public const string RESPONSE_STATUS_SUCCESS = "Success";
        public const string RESPONSE_STATUS_ERROR = "Error";
        #endregion

        #region Methods
        /// <summary>
        /// Checks run in order, so only the first problem is reported. An empty content array
        /// passes, because only null is rejected.
        /// </summary>
        public static FileTransferResponse CheckFileTransferRequest(FileTransferRequest Request)
        {
            string ErrorMsg = null;
            if (Request == null)
            {
                ErrorMsg = "No file transfer request was received.";
            }
            else if (string.IsNullOrWhiteSpace(Request.FileName))
            {
                ErrorMsg = "The file transfer request has no file name.";
            }
            else if (Request.Content == null)
            {
                ErrorMsg = "The file transfer request has no content.";
            }

            if (ErrorMsg != null)
            {
                // Request?.FileName keeps the null-request case from throwing; whenever a request
                // exists its name is echoed, even a blank one.
                return new FileTransferResponse()
                {
                    CreateAt = DateTime.Now,
                    FileName = Request?.FileName,
                    Message = ErrorMsg,
                    ResponseStatus = RESPONSE_STATUS_ERROR
                };
            }

            // On success, CreateAt holds the file's last-write time from the request, not the time
            // of the check.
            return new FileTransferResponse()
            {
                CreateAt = Request.LastWriteTime,
                FileName = Request.FileName,
                ResponseStatus = RESPONSE_STATUS_VALID
            };
        }

        public static void SaveFileStream(string FilePath, Stream SourceStream, DateTime LastWriteTime)
        {
            // FileMode.Create truncates an existing file, so old bytes past the new length do not
            // remain.
            using (FileStream Target = new FileStream(FilePath, FileMode.Create, FileAccess.Write))
            {
                // Copies from the stream's current position to its end, so the caller must
                // position the stream first.
                SourceStream.CopyTo(Target);
            }
            // This runs after the stream is disposed, so the write and close cannot overwrite the
            // date set here.
            File.SetLastWriteTime(FilePath, LastWriteTime);
        }
        #endregion
    }
}
