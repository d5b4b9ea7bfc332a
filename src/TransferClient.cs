/*
 * WCF client proxy for IFileTransfer, built from a binding and an endpoint address supplied by the
 * caller.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace LorbeVan
{
    public class TransferClient : ClientBase<IFileTransfer>
    {
        #region Constructors
        public TransferClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Exposes the protected Channel so callers can invoke contract operations on it directly.
        /// </summary>
        public IFileTransfer Ch
        {
            get
            {
                return Channel;
            }
        }
        #endregion
    }
}
