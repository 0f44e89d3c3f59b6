namespace LanlaZa.BlueWhale.Dto
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    public static class StreamExtensions
    {
        /// <summary>
        /// The SHA-256 of the stream from its position to its end, as a hex string.
        /// </summary>
        public static async Task<string> Hash(this Stream stream, CancellationToken cancellationToken)
            => Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}
