/*
 * Declares what a data-service client offers: schema lookup, Pause and Release with IsPaused,
 * CleanUp, and scheduling files with metadata for upload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using LanlaZa.BlueWhale.Dto;
using LanlaZa.BlueWhale.Dto.Manifest;

namespace A
{
    public interface IDataServiceClient
    {
        RequestedDataSchema GetDataSchema(string schemaName);

        DateTime Pause();

        void Release();

        bool IsPaused { get; }

        void CleanUp();

        Task ScheduleUploadAsync(
            UploadFile[] filesToBeUploaded, dynamic metadata, RequestedDataSchema dataSchema,
            CancellationToken cancellationToken = default);
    }
}
