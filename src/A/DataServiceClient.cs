/*
 * Client for a remote data service reached through a WCF proxy: it stages upload batches on local
 * disk, pauses and releases the service, and fetches data schemas. Each remote call first goes
 * through TryCheckConnection, which opens or recreates the proxy, and on an exception retries once
 * after Restart rebuilds the channel. Pause and Release share _pauseId under a lock, and CleanUp
 * runs its deletions between a Pause and a Release. ScheduleUploadAsync hashes the caller's
 * streams and asks the service which files it needs. It then copies those files, a manifest and
 * metadata JSON into a new folder under the uploads directory and marks that folder ready.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.ServiceModel;

using LanlaZa.ErrorHandling;
using LanlaZa.BlueWhale.Dto;
using LanlaZa.BlueWhale.Dto.Manifest;
using LanlaZa.BlueWhale.DataService.Shared;
using LanlaZa.BlueWhale.DataService.Client;
using LanlaZa.BlueWhale.Dto.Heartbeat;

namespace A
{
	public class DataServiceClient : IDataServiceClient, IDisposable
	{
		/// <summary>
		/// Placeholder {0} takes the proxy's CommunicationState and {1} the name of the action that
		/// could not reach the service.
		/// </summary>
		private const string ServiceUnavailableTemplate 
			= "Service unavailable with state: {0}. Requested Action: {1}";

		/// <summary>
		/// Staging stops once the tracked free space drops below 10 * 1024 * 1024 = 10,485,760
		/// bytes.
		/// </summary>
		private const long MinimumAvailableFreeSpaceInBytes = 10 * 1024 * 1024;
		private const int ErrorHandleDiskFull = 39;
		private const int ErrorDiskFull = 112;

		private DataServiceProxy _proxy;
		/// <summary>
		/// Guid.Empty means not paused; any other value is the id sent to the service with Pause
		/// and later with Release.
		/// </summary>
		private Guid _pauseId = Guid.Empty;
		
		/// <summary>
		/// Serializes Pause and Release so that the check of IsPaused and the change of _pauseId
		/// happen as one step.
		/// </summary>
		readonly object _syncObject = new object();

		public DataServiceClient()
		{
			// Logging is configured only when no log file is set yet, so an existing configuration
			// is kept.
			if (string.IsNullOrEmpty(Log.LogFileName))
            {
				ConfigureLogging();
            }

			_proxy = new DataServiceProxy();
		}

		private static void ConfigureLogging()
		{
			// The log folder sits under the machine-wide application data folder; CreateDirectory
			// also creates any missing parent folders.
			var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			var companyFolder = Path.Combine(root, "valnoBex");
			var dataServiceFolder = Path.Combine(companyFolder, "DataService");
			var logsFolder = Path.Combine(dataServiceFolder, "Logs");

			if (!Directory.Exists(logsFolder))
			{
				Directory.CreateDirectory(logsFolder);
			}

			var logFile = Path.Combine(logsFolder, "ClientExceptionLog.txt");
			Log.LogFileName = logFile;
			Log.MinimimLogLevel = Log.Level.Debug;
		}

		private bool TryCheckConnection()
		{
            try
			{
				// A proxy that was never opened is opened in place; one in any other non-Opened
				// state is replaced, since a closed or faulted channel cannot be reopened.
				if (_proxy.State == CommunicationState.Created)
				{
					_proxy.Open();
				}
                else if (_proxy.State != CommunicationState.Opened)
				{
					_proxy = new DataServiceProxy();
					_proxy.Open();
				}

				return _proxy.State == CommunicationState.Opened;
			}
			catch (EndpointNotFoundException) 
			{
				return false;
			}
		}

		private bool Restart()
		{
			// Close is used only on an open channel; a faulted or half-open one is aborted
			// instead. An exception from the new proxy's Open reaches the caller.
			if (_proxy.State == CommunicationState.Opened)
			{
				_proxy.Close();
			}
			else
			{
				_proxy.Abort();
			}

			_proxy = new DataServiceProxy();
			_proxy.Open();

			return _proxy.State == CommunicationState.Opened;
		}

		public RequestedDataSchema GetDataSchema(string schemaName)
		{
			Log.Info("DataServiceClient");
			if (TryCheckConnection())
			{
				try
				{
					return _proxy.GetDataSchema(schemaName);
				}
				catch (Exception)
				{
					// One retry on a fresh channel; if that call also throws, the exception
					// reaches the caller.
					if (Restart())
					{
						return _proxy.GetDataSchema(schemaName);
					}
				}
			}
			Log.Error(ServiceUnavailableTemplate, _proxy.State, "GetDataSchema");
			// Null means the service could not be reached or the channel could not be reopened.
			return null;
		}

		public DateTime Pause()
        {
            lock (_syncObject)
            {
                // A second Pause without a Release throws, so each pause id is released at most
                // once.
                if (this.IsPaused)
                {
                    throw new InvalidOperationException("Uploader is already in Paused state!");
                }

                this._pauseId = Guid.NewGuid();
				// The heartbeat gives the time the pause lasts until, ten minutes from now, and
				// that same time is sent to the service and returned.
				var pauseUntil = Heartbeat.Instance.PauseUntilExpiresIn(this._pauseId, TimeSpan.FromMinutes(10));

				Log.Info($"Pausing (Id: {this._pauseId:N}) DataService until {pauseUntil}.");

				if (this.TryCheckConnection())
				{
					try
					{
						_proxy.Pause(_pauseId, pauseUntil);
					}
					catch (Exception)
					{
						if (this.Restart())
						{
							_proxy.Pause(_pauseId, pauseUntil);
						}
					}
				}
				else
				{
					Log.Error(ServiceUnavailableTemplate, _proxy.State, "Pause");
				}

				return pauseUntil;
			}
		}

		public void Release()
		{
			lock (_syncObject)
			{
				if (this.IsPaused)
				{
					try
					{
						// The finally block clears _pauseId even when the heartbeat or the service
						// call throws, so IsPaused is false afterwards.
						Heartbeat.Instance.PauseRelease(_pauseId);

						Log.Info($"Releasing Pause (Id: {this._pauseId:N}).");

						if (this.TryCheckConnection())
						{
							try
							{
								_proxy.Release(this._pauseId);
							}
							catch (Exception)
							{
								if (this.Restart())
								{
									_proxy.Release(this._pauseId);
								}
							}
						}
						else
						{
							Log.Error(ServiceUnavailableTemplate, _proxy.State, "Release");
						}
					}
					finally
					{
						this._pauseId = Guid.Empty;
					}
				}
			}
		}

		private void MarkReadyForUpload(string folder)
		{
			UploadsTracker.Instance.MarkDirAsUploading(folder);
			Log.Info($"ReadyForUpload directory: {folder}.");

			if (this.TryCheckConnection())
			{
				try
				{
					_proxy.MarkReadyForUpload(folder);
				}
				catch (Exception)
				{
					if (this.Restart())
					{
						_proxy.MarkReadyForUpload(folder);
					}
				}
			}
			else
			{
				Log.Error(ServiceUnavailableTemplate, _proxy.State, "ReadyForUpload");
			}
		}

		public bool IsPaused => this._pauseId != Guid.Empty;

		public void CleanUp()
		{
			// Pause throws if a pause is already held, and then nothing is deleted.
			Pause();
			try
			{
				UploadsTracker.Instance.CleanUploadsFolders();
				var uploadsRoot = PathHelpers.UploadsDirectory;
				// Files are deleted one by one, with each failure logged, before the top-level
				// folders are removed recursively.
				var files = Directory.GetFiles(uploadsRoot, "*", SearchOption.AllDirectories);
				var dirs = Directory.GetDirectories(uploadsRoot);

				Log.Info("CleanUp called. Will remove " + files.Length + " files.");
				for (int i = 0; i < files.Length; i++)
				{
					try
					{
						File.Delete(files[i]);
					}
					catch (Exception exception)
					{
						Log.Error(exception, "Failed to delete " + files[i] + " during DataServiceClient.CleanUp call!");
					}
				}

				for (int i = 0; i < dirs.Length; i++)
				{
					try
					{
						Directory.Delete(dirs[i], true);
					}
					catch (Exception exception)
					{
						Log.Error(exception, "Failed to delete " + dirs[i] + " directory during DataServiceClient.CleanUp call!");
					}
				}
			}
			finally
			{
				Release();
			}
		}

		public async Task ScheduleUploadAsync(
			UploadFile[] filesToBeUploaded, dynamic metadata, RequestedDataSchema dataSchema,
			CancellationToken cancellationToken = default)
		{
			if (filesToBeUploaded.Length == 0)
			{
				return;
			}

			var uploadsRoot = PathHelpers.UploadsDirectory;
			// Free space is read once for the drive that holds the uploads root, and later reduced
			// by hand as files are staged.
			var driveInfo = new DriveInfo(Path.GetPathRoot(uploadsRoot));
			var availableSpace = driveInfo.AvailableFreeSpace;

			var uploadFileInfos = new UploadFileInfo[filesToBeUploaded.Length];

			{
				Log.LogMessage("Files to be scheduled: ", Log.Level.Debug);
				for (int i = 0; i < filesToBeUploaded.Length; i++)
				{
					Log.LogMessage(
						$"File {i}: {filesToBeUploaded[i].RelativeFileFullName} " +
						$"[{filesToBeUploaded[i].FileStream.Length}]",
						Log.Level.Debug);
					// Streams are rewound before hashing and again after it, so the later copy
					// reads each file from its start.
					filesToBeUploaded[i].FileStream.Seek(0, SeekOrigin.Begin);

					uploadFileInfos[i] = new UploadFileInfo()
					{
						Hash = await filesToBeUploaded[i].FileStream.Hash(cancellationToken).ConfigureAwait(false),
						RelativeFileFullName = filesToBeUploaded[i].RelativeFileFullName,
						SubTypes = filesToBeUploaded[i].SubTypes,
					};
					filesToBeUploaded[i].FileStream.Seek(0, SeekOrigin.Begin);
					cancellationToken.ThrowIfCancellationRequested();
				}

				// The check uses the total size of all given files, even though the service may
				// later ask for only some of them.
				var desiredSpace = filesToBeUploaded.Sum(file => file.FileStream.Length);
				if (availableSpace < desiredSpace)
				{
					throw new NoEnoughDiskSpaceException(availableSpace, desiredSpace);
				}
			}

			using (var session = new UploadSession())
			{
				ManifestResponse serviceManifest;
				try
				{
					if (!this.TryCheckConnection())
					{
						Log.Error(ServiceUnavailableTemplate, _proxy.State, "UploadManifestAsync");
						return;
					}

					try
					{
						serviceManifest = await _proxy.GetServiceManifestAsync(uploadFileInfos, session.Id, dataSchema)
							.ConfigureAwait(false);
					}
					catch (Exception)
					{
						if (!this.Restart())
						{
							Log.Error(ServiceUnavailableTemplate, _proxy.State, "UploadManifestAsync");
							return;
						}

						serviceManifest = await _proxy.GetServiceManifestAsync(uploadFileInfos, session.Id, dataSchema)
							.ConfigureAwait(false);
					}
				}
				catch (Exception exception)
				{
					Log.Error(exception);
					return;
				}

				// An empty list means the service needs none of the files, so nothing is written.
				if (serviceManifest.FilesForUpload.Length == 0)
				{
					return;
				}

				// The folder name is a new GUID in "N" format, and that name, not the full path,
				// is later passed to MarkReadyForUpload.
				var receivedManifestId = Guid.NewGuid().ToString("N");
				var activeManifestPath = Path.Combine(uploadsRoot, receivedManifestId);

				Directory.CreateDirectory(activeManifestPath);

				var manifestFile = Path.Combine(activeManifestPath, "manifest.json");
				JsonHelper.SaveToFile<ManifestResponse>(serviceManifest, manifestFile);

				// Empty metadata is replaced by a Converter holding the current UTC time before it
				// is serialized to JSON.
				if (DataServiceClient.IsMetadataEmpty(metadata))
				{
					metadata = new Converter<DateTime>(DateTime.UtcNow);
				}

				string metaDataAsJson = JsonHelper.ToJson(metadata);

				using (var metadataMemoryStream = GenerateStreamFromString(metaDataAsJson))
				{
					using (var metadataFile = File.Create(Path.Combine(activeManifestPath, "metadata.json")))
					{
						await session.CopyToAsync(metadataMemoryStream, metadataFile, cancellationToken);
					}
				}

				{
					var neededFiles = serviceManifest.FilesForUpload;

					for (int i = 0; i < neededFiles.Length; i++)
					{
						var neededFile = neededFiles[i];
						// The service's paths use forward slashes, so local names are converted
						// before comparison; First throws if no file matches.
						var matchingFile = filesToBeUploaded
							.First(file => file.RelativeFileFullName.Replace("\\", "/").Equals(neededFile.FilePath));
						var localPath = Path.Combine(activeManifestPath, neededFile.FilePath);

						try
						{
							var directory = Path.GetDirectoryName(localPath);
							if (!Directory.Exists(directory))
							{
								Directory.CreateDirectory(directory);
							}

							using (var file = File.Create(localPath))
							{
								await session.CopyToAsync(matchingFile.FileStream, file, cancellationToken);
							}
						}
						catch (TaskCanceledException)
						{
							Directory.Delete(activeManifestPath, true);
							return;
						}
						catch (IOException ioException)
						{
							Log.Error(ioException);

							// The low 16 bits of an HResult built from a Win32 error hold that
							// error code, e.g. 0x80070070 & 0xFFFF = 0x70 = 112, which matches
							// ErrorDiskFull.
							if (((ioException.HResult & 0b_0000_0000_0000_0000_1111_1111_1111_1111) == ErrorHandleDiskFull)
							|| ((ioException.HResult & 0b_0000_0000_0000_0000_1111_1111_1111_1111) == ErrorDiskFull))
							{
								// When the disk is full, the partly staged batch is deleted and
								// the method returns without marking anything ready. Any other
								// IOException deletes it too and reaches the caller.
								Directory.Delete(activeManifestPath, true);
								return;
							}

							Directory.Delete(activeManifestPath, true);
							throw;
						}

						// Example: with 50 MiB tracked and a 45 MiB file staged, 5 MiB remains,
						// below the 10 MiB floor, so the batch is deleted.
						availableSpace -= new FileInfo(localPath).Length;

						if (availableSpace < MinimumAvailableFreeSpaceInBytes)
						{
							Directory.Delete(activeManifestPath, true);
							return;
						}
					}

					if (cancellationToken.IsCancellationRequested)
					{
						if (Directory.Exists(activeManifestPath))
						{
							Directory.Delete(activeManifestPath, true);
						}
						cancellationToken.ThrowIfCancellationRequested();
					}
				}

				// The batch is marked ready only after every needed file is staged, so the service
				// never sees a partly written folder as ready.
				this.MarkReadyForUpload(receivedManifestId);
			}
		}

		public void Dispose()
		{
			// Release runs while the channel may still be open, so the service learns of it before
			// the proxy is closed.
			Release();
			// A faulted channel is aborted, because Close on a faulted WCF channel throws.
			if (_proxy.State == CommunicationState.Faulted)
			{
				_proxy.Abort();
			}
			else
			{
				_proxy.Close();
			}
		}

		private static Stream GenerateStreamFromString(string value)
		{
			var stream = new MemoryStream();
			// The writer is not disposed because disposing it would also close the MemoryStream;
			// the position is reset so reading starts at byte zero.
			var writer = new StreamWriter(stream);
			writer.Write(value);
			writer.Flush();
			stream.Position = 0;
			return stream;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Can be null")]
		internal static bool IsMetadataEmpty(dynamic metadata)
		{
			if (metadata == null)
			{
				return true;
			}
			// A dictionary-backed object such as ExpandoObject counts as empty when it has no
			// entries.
			var metadataAsDictionary = metadata as IDictionary<string, object>;
			if (metadataAsDictionary != null)
			{
				return metadataAsDictionary.Count == 0;
			}
			// A dynamic type with no CLR properties has no data this check can see, so it throws;
			// any other type without public properties counts as empty.
			if (!((Type)metadata.GetType()).GetProperties().Any())
			{
				if (metadata is IDynamicMetaObjectProvider)
				{
					throw new NotSupportedException("Metadata as type " + ((Type)metadata.GetType()).FullName + " is not supported!");
				}
				return true;
			}
			return false;
		}
	}
}
