namespace LanlaZa.BlueWhale.Dto
{
    using System;
    using System.Buffers;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// One upload request: its id, and one copy buffer shared by its copies.
    /// </summary>
    public sealed class UploadSession : IDisposable
    {
        private readonly byte[] _buffer = ArrayPool<byte>.Shared.Rent(81920);

        public byte[] Id { get; } = Guid.NewGuid().ToByteArray();

        /// <summary>
        /// A cancelled token ends the copy in a TaskCanceledException.
        /// </summary>
        public async Task CopyToAsync(Stream source, Stream destination, CancellationToken cancellationToken)
        {
            int read;
            while ((read = await source.ReadAsync(_buffer, 0, _buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(_buffer, 0, read, cancellationToken).ConfigureAwait(false);
            }
        }

        public void Dispose() => ArrayPool<byte>.Shared.Return(_buffer);
    }
}
