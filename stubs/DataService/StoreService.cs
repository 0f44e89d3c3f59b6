// Part of the stand-in for the local data service (see Program).
namespace DataService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;

    using LanlaZa.BlueWhale.DataService.Shared;
    using LanlaZa.BlueWhale.Dto;
    using LanlaZa.BlueWhale.Dto.Manifest;

    public class StoreService : IService
    {
        private readonly HashSet<string> _schemaNames;

        private readonly List<string> _waitingFolders = new List<string>();

        private Guid _pauseId = Guid.Empty;

        private DateTime _pauseUntil;

        public StoreService(IEnumerable<string> schemaNames)
        {
            _schemaNames = new HashSet<string>(schemaNames);
            Directory.CreateDirectory(StoreFolder);
        }

        public static string StoreFolder { get; } = Path.Combine(Path.GetTempPath(), "BlueWhaleDataServiceStore");

        public RequestedDataSchema GetDataSchema(string schemaName)
        {
            Console.WriteLine($"GetDataSchema({schemaName})");
            return _schemaNames.Contains(schemaName) ? new RequestedDataSchema { Name = schemaName } : null;
        }

        public void Pause(Guid pauseId, DateTime pauseUntil)
        {
            Console.WriteLine($"Pause({pauseId:N}, {pauseUntil})");
            lock (_waitingFolders)
            {
                _pauseId = pauseId;
                _pauseUntil = pauseUntil;
            }
        }

        public void Release(Guid pauseId)
        {
            Console.WriteLine($"Release({pauseId:N})");
            lock (_waitingFolders)
            {
                if (_pauseId == pauseId)
                {
                    _pauseId = Guid.Empty;
                    UploadWaitingFolders();
                }
            }
        }

        /// <summary>
        /// While a pause is active the folder only waits.
        /// </summary>
        public void ReadyForUpload(string folder)
        {
            Console.WriteLine($"ReadyForUpload({folder})");
            lock (_waitingFolders)
            {
                _waitingFolders.Add(folder);
                if (_pauseId == Guid.Empty || _pauseUntil < DateTime.Now)
                {
                    UploadWaitingFolders();
                }
            }
        }

        public Task<ManifestResponse> UploadManifestAsync(UploadFileInfo[] fileInfos, byte[] request, RequestedDataSchema dataSchema)
        {
            Console.WriteLine($"UploadManifest({fileInfos.Length} files, schema {dataSchema?.Name})");
            var filesForUpload = fileInfos
                .Where(info => !File.Exists(Path.Combine(StoreFolder, info.Hash)))
                .Select(info => new FileForUpload { FilePath = info.RelativeFileFullName.Replace('\\', '/') });
            return Task.FromResult(new ManifestResponse { FilesForUpload = filesForUpload.ToArray() });
        }

        /// <summary>
        /// A folder that is gone by now, deleted by the client's CleanUp, is skipped.
        /// </summary>
        private void UploadWaitingFolders()
        {
            foreach (var folder in _waitingFolders.Select(name => Path.Combine(PathHelpers.UploadsDirectory, name)).Where(Directory.Exists))
            {
                var manifest = JsonSerializer.Deserialize<ManifestResponse>(File.ReadAllText(Path.Combine(folder, "manifest.json")));
                foreach (var file in manifest.FilesForUpload)
                {
                    var stagedFile = Path.Combine(folder, file.FilePath);
                    using var stream = File.OpenRead(stagedFile);
                    var hash = stream.Hash(CancellationToken.None).Result;
                    File.Copy(stagedFile, Path.Combine(StoreFolder, hash), true);
                    Console.WriteLine($"Uploaded {file.FilePath} as {hash}");
                }

                Directory.Delete(folder, true);
            }

            _waitingFolders.Clear();
        }
    }
}
