/*
 * WCF contract spoken by both ends, grouped into file listing and transfer, swapping the onboard
 * application, and staging and running an onboard install. File payloads travel whole as byte
 * arrays inside FileTransferRequest, so each file crosses in a single message. Replies come back
 * as FileTransferResponse, StatusInfo or plain values, and SwapOnboardApp is one-way, so the
 * caller receives neither a reply nor a fault from it.
 */
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;

namespace LorbeVan
{
    [ServiceContract]
    public interface IFileTransfer
    {
        #region File Transfer
        [OperationContract]
        bool CanTransferFiles();

        [OperationContract]
        List<RemoteFileInfo> GetFileList(bool bUpdateLocal);

        [OperationContract]
        FileTransferResponse Push(FileTransferRequest FileToPush);

        /// <summary>
        /// Pull returns the same message type used for pushes, so content and last-write time
        /// arrive together.
        /// </summary>
        [OperationContract]
        FileTransferRequest Pull(string FileToPull);

        [OperationContract]
        void SetIpAddressAndConnect(IPAddress RemoteIP);

        [OperationContract]
        void UpdateFiles();
        #endregion

        #region Onboard Swap
        [OperationContract]
        int GetInterfaceRev();

        [OperationContract]
        string GetPCOnboardMode();

        [OperationContract]
        bool CanSwapOnboardApp();

        [OperationContract(IsOneWay = true)]//The remote closes its window, and its service host, while handling this
        void SwapOnboardApp();
        #endregion

        #region Onboard Installer
        [OperationContract]
        StatusInfo CanTransferOnboardInstall(long RequiredSize);

        [OperationContract]
        StatusInfo CreateOnboardInstallFolder(string FolderPath);

        [OperationContract]
        FileTransferResponse PushOnboardInstallFile(FileTransferRequest FileToPush);

        [OperationContract]
        void DoOnboardInstall();

        [OperationContract]
        void CleanupOnboardInstallFiles();
        #endregion
    }
}
