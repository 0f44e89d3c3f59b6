using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using A;
using LanlaZa.BlueWhale.Dto;
using LanlaZa.ErrorHandling;
using Xunit;

namespace Tests
{
    public class NoServiceTests
    {
        private readonly DataServiceClient _client = new DataServiceClient();

        private static async Task<string> LogOf(Func<Task> action)
        {
            // Appending nothing creates the log file if it is missing, so the ReadAllText calls
            // below do not throw.
            File.AppendAllText(Log.LogFileName, "");
            // Counts characters, so Substring(before) returns only the text the action appended.
            var before = File.ReadAllText(Log.LogFileName).Length;
            await action();
            return File.ReadAllText(Log.LogFileName).Substring(before);
        }

        [Fact]
        public async Task WithoutService_CallsLogServiceUnavailable_ButThePauseHoldsLocally()
        {
            Assert.Contains("Service unavailable", await LogOf(() => Task.Run(() => Assert.Null(_client.GetDataSchema("Schema")))));
            _client.Pause();
            Assert.True(_client.IsPaused);
            _client.Release();
            Assert.False(_client.IsPaused);
            // A Release with no pause held writes nothing to the log.
            Assert.Empty(await LogOf(() => Task.Run(_client.Release)));
            _client.Dispose();
        }

        [Fact]
        public async Task ScheduleUploadAsync_IgnoresAnEmptyBatch_StopsOnACancelledToken_AndLogsFromTheMinimumLevel()
        {
            // Cancelled before use, so the call must stop at its first check of the token.
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            // An empty batch with null metadata and schema leaves the log untouched.
            Assert.Empty(await LogOf(() => _client.ScheduleUploadAsync(new UploadFile[0], null, null)));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _client.ScheduleUploadAsync(ServiceTests.NewFiles("a.txt"), null, null, cancelled.Token));
            // The cancelled call left no staged folder behind.
            Assert.Empty(Directory.GetFileSystemEntries(PathHelpers.UploadsDirectory));
            // The assertions below expect "Files to be scheduled" to be logged below Info, while
            // "Service unavailable" still passes the raised level.
            Log.MinimimLogLevel = Log.Level.Info;
            try
            {
                var log = await LogOf(() => _client.ScheduleUploadAsync(ServiceTests.NewFiles("a.txt"), null, null));
                Assert.Contains("Service unavailable", log);
                Assert.DoesNotContain("Files to be scheduled", log);
            }
            finally
            {
                // The level is static and shared by every test, so it is set back even when an
                // assertion fails.
                Log.MinimimLogLevel = Log.Level.Debug;
            }
        }
    }
}
