/*
 * Client for a WCF contract reached over a local named pipe. The constructor builds the endpoint
 * in code, and each public method passes its arguments to the matching call on Channel and returns
 * that call's result unchanged. Pause and Release both take a Guid that identifies the pause.
 */
namespace LanlaZa.BlueWhale.DataService.Client
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading.Tasks;

    using LanlaZa.BlueWhale.Dto.Heartbeat;
    using LanlaZa.BlueWhale.Dto.Manifest;
    using LanlaZa.BlueWhale.DataService.Shared;

    class DataServiceProxy : ClientBase<IService>
    {
        #region Constructors and Destructors

        /// <summary>
        /// Timeouts and the message size limit are set here rather than read from configuration.
        /// 104857600 is 100 × 1024 × 1024, so the binding rejects replies larger than 100 MiB, and
        /// a call can wait up to ten minutes before it times out.
        /// </summary>
        public DataServiceProxy()
            : base(
                new ServiceEndpoint(
                    ContractDescription.GetContract(typeof(IService)), 
                    new NetNamedPipeBinding
                        {
                            SendTimeout = TimeSpan.FromMinutes(10), 
                            ReceiveTimeout = TimeSpan.FromMinutes(10),
                            MaxReceivedMessageSize = 104857600
                        }, 
                    new EndpointAddress("net.pipe://localhost/BlueWhaleDataService")))
        {
        }

        #endregion

        #region Public Methods and Operators

        public RequestedDataSchema GetDataSchema(string schemaName)
        {
            return Channel.GetDataSchema(schemaName);
        }

        public void Pause(Guid pauseId, DateTime pauseUntil)
        {
            Channel.Pause(pauseId, pauseUntil);
        }

        public void Release(Guid pauseId)
        {
            Channel.Release(pauseId);
        }

        public void MarkReadyForUpload(string folder)
        {
            // The contract operation is named ReadyForUpload, not MarkReadyForUpload.
            Channel.ReadyForUpload(folder);
        }

        public Task<ManifestResponse> GetServiceManifestAsync(UploadFileInfo[] fileInfos, byte[] request, RequestedDataSchema dataSchema)
        {
            // The channel's task is returned without being awaited, so service faults appear only
            // when the caller awaits it.
            return Channel.UploadManifestAsync(fileInfos, request, dataSchema);
        }

        #endregion
    }
}
