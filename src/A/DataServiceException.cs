/*
 * Exception for the data service; one constructor reports how many bytes of disk space are
 * available and how many were desired.
 */
#pragma warning disable 1591

using System;

namespace A
{
    public class DataServiceException : Exception
    {
        public DataServiceException()
        {
        }

        public DataServiceException(long availableSpace, long desiredSpace)
            :base($"Shorage of space: {availableSpace} bytes available of {desiredSpace} bytes desired.")
        { }
    }
}

#pragma warning restore 1591
