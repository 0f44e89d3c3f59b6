using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using A;
using DataService;
using LanlaZa.BlueWhale.Dto;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test hosts the stand-in service in-process, and expects the uploads folder empty.
    /// </summary>
    public sealed class ServiceTests : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        private readonly Task _service;

        private readonly DataServiceClient _client = new DataServiceClient();

        /// <summary>
        /// Run is not awaited. It creates the first pipe instance before its first await, so the
        /// pipe already exists when the constructor returns and the client's immediate connect
        /// finds it.
        /// </summary>
        public ServiceTests() => _service = Program.Run(new[] { "Schema" }, _cancellation.Token);

        public void Dispose()
        {
            // The client goes first: once cancelled, Run returns only after every open connection
            // has closed. A connection the client still held would keep Wait blocked.
            _client.Dispose();
            _cancellation.Cancel();
            _service.Wait();
        }

        /// <summary>
        /// Each file's content is a new Guid, so its hash is new to the store and the manifest
        /// reply always asks for it.
        /// </summary>
        internal static UploadFile[] NewFiles(params string[] names) => names
            .Select(name => new UploadFile { RelativeFileFullName = name, FileStream = new MemoryStream(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString())) })
            .ToArray();

        /// <summary>
        /// Only for files from NewFiles. ToArray returns the whole buffer whatever the stream's
        /// Position, so the hash matches even after the client has read the stream.
        /// </summary>
        private static bool IsStored(UploadFile file)
            => File.Exists(Path.Combine(StoreService.StoreFolder, Convert.ToHexString(SHA256.HashData(((MemoryStream)file.FileStream).ToArray()))));

        /// <summary>
        /// Each staged batch is one subdirectory of the uploads directory.
        /// </summary>
        private static string[] StagedFolders() => Directory.GetDirectories(PathHelpers.UploadsDirectory);

        [Fact]
        public void GetDataSchema_GivesTheSchemaTheServiceHolds_AndNullForAnUnknownName()
        {
            // The service was started holding only "Schema", and it answers null for any other
            // name.
            Assert.Equal("Schema", _client.GetDataSchema("Schema").Name);
            Assert.Null(_client.GetDataSchema("Unknown"));
        }

        [Fact]
        public void Pause_HoldsAtMostTenMinutesUntilRelease_AndCannotBeNested()
        {
            // The returned end of the pause lies between now and ten minutes from now.
            Assert.InRange(_client.Pause(), DateTime.Now, DateTime.Now.AddMinutes(10));
            Assert.True(_client.IsPaused);
            // A second Pause while one is held throws instead of nesting.
            Assert.Throws<InvalidOperationException>(() => _client.Pause());
            _client.Release();
            Assert.False(_client.IsPaused);
        }

        [Fact]
        public async Task ScheduleUploadAsync_StagesTheFiles_AndTheServiceStoresThemOnRelease_ButNotTwice()
        {
            // The backslash name is sent in the manifest and comes back with forward slashes,
            // hence the check on "sub/b.txt".
            var files = NewFiles("a.txt", "sub\\b.txt");
            // While the pause holds, the service only queues the folder, so the staged files stay
            // in place to be inspected.
            _client.Pause();

            await _client.ScheduleUploadAsync(files, new { Machine = "test machine" }, null);

            // One batch gives one folder, holding manifest.json, metadata.json and the staged
            // files.
            var folder = Assert.Single(StagedFolders());
            Assert.True(File.Exists(Path.Combine(folder, "manifest.json")));
            Assert.Contains("test machine", File.ReadAllText(Path.Combine(folder, "metadata.json")));
            Assert.True(File.Exists(Path.Combine(folder, "a.txt")) && File.Exists(Path.Combine(folder, "sub/b.txt")));
            // The matching release makes the service copy each staged file into the store under
            // its hash and delete the folder before the call returns.
            _client.Release();
            Assert.Empty(StagedFolders());
            Assert.All(files, file => Assert.True(IsStored(file)));
            _client.Pause();
            // Every file is already stored, so the manifest asks for none and nothing stays
            // staged.
            await _client.ScheduleUploadAsync(files, null, null);
            // "c" cannot be both a file and the folder of "c/d", so staging fails with an
            // IOException, and the check below expects no folder left behind.
            await Assert.ThrowsAnyAsync<IOException>(() => _client.ScheduleUploadAsync(NewFiles("c", "c/d"), null, null));
            Assert.Empty(StagedFolders());
        }

        [Fact]
        public async Task ScheduleUploadAsync_WritesEmptyMetadataAsUtcTime_AndRefusesAnEmptyDynamicObject()
        {
            // Held so the staged metadata.json can be read before any upload.
            _client.Pause();

            // Empty metadata is expected to be written as an object whose Value is a UTC time.
            await _client.ScheduleUploadAsync(NewFiles("a.txt"), new ExpandoObject(), null);

            var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(Assert.Single(StagedFolders()), "metadata.json")));
            Assert.Equal(DateTimeKind.Utc, metadata.RootElement.GetProperty("Value").GetDateTime().Kind);
            // A DynamicObject exposing no members is refused with NotSupportedException.
            await Assert.ThrowsAsync<NotSupportedException>(() => _client.ScheduleUploadAsync(NewFiles("b.txt"), new EmptyDynamic(), null));
            _client.Release();
            // Leaves the uploads folder empty for the next test.
            _client.CleanUp();
        }

        [Fact]
        public void CleanUp_EmptiesTheUploadsFolder_AndLeavesNoPause()
        {
            // A nested folder the client never staged; CleanUp must remove it all the same.
            var stagedFile = Path.Combine(PathHelpers.UploadsDirectory, "staged", "sub", "file.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(stagedFile));
            File.WriteAllText(stagedFile, "staged");

            _client.CleanUp();

            Assert.Empty(Directory.GetFileSystemEntries(PathHelpers.UploadsDirectory));
            Assert.False(_client.IsPaused);
        }

        [Fact]
        public async Task Dispose_ReleasesThePauseItHolds()
        {
            // A second client holds the pause, so the test client holds none.
            var holder = new DataServiceClient();
            holder.Pause();
            // Disposing releases that pause, so the upload below is not held: the service stores
            // the file at once and deletes its folder.
            holder.Dispose();
            var files = NewFiles("a.txt");

            await _client.ScheduleUploadAsync(files, null, null);

            Assert.Empty(StagedFolders());
            Assert.True(IsStored(files[0]));
        }

        /// <summary>
        /// Overrides nothing, so it exposes no dynamic members.
        /// </summary>
        private class EmptyDynamic : DynamicObject
        {
        }
    }
}
