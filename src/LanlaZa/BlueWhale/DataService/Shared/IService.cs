namespace LanlaZa.BlueWhale.DataService.Shared
{
    using System;
    using System.ServiceModel;
    using System.Threading.Tasks;

    using LanlaZa.BlueWhale.Dto.Manifest;

    /// <summary>
    /// Operation names follow the method names, with Async dropped from UploadManifestAsync;
    /// renaming a method changes the action the other end must match.
    /// </summary>
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        RequestedDataSchema GetDataSchema(string schemaName);

        [OperationContract]
        void Pause(Guid pauseId, DateTime pauseUntil);

        [OperationContract]
        void Release(Guid pauseId);

        [OperationContract]
        void ReadyForUpload(string folder);

        [OperationContract]
        Task<ManifestResponse> UploadManifestAsync(UploadFileInfo[] fileInfos, byte[] request, RequestedDataSchema dataSchema);
    }
}
