/*
 * Exception that reports too little disk space and carries the available and required byte counts,
 * both in its message and as read-only properties.
 */
namespace LanlaZa.BlueWhale.DataService.Client
{
    using System;

    public class NoEnoughDiskSpaceException : Exception
    {
        private readonly long availableDiskSpace;

        private readonly long requiredDiskSpace;

        /// <summary>
        /// Neither value is checked against the other. For example, (500, 1024) yields "Available
        /// 500 bytes, but required at least 1024 bytes."
        /// </summary>
        public NoEnoughDiskSpaceException(long availableDiskSpace, long requiredDiskSpace) : base($"No enough disk space. Available {availableDiskSpace} bytes, but required at least {requiredDiskSpace} bytes.")
        {
            this.availableDiskSpace = availableDiskSpace;
            this.requiredDiskSpace = requiredDiskSpace;
        }

        public long AvailableDiskSpace => availableDiskSpace;

        public long RequiredDiskSpace => requiredDiskSpace;
    }
}
