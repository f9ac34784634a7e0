using System;

namespace gov.va.med.vbecs.Common
{
    /// <summary>
    /// Settings shared by the whole library.
    /// </summary>
    public static class GlobalConfig
    {
        /// <summary>
        /// Gets or sets the timeout of requests that have none of their own.
        /// </summary>
        public static TimeSpan DefaultRpcRequestTimeout { get; set; } = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Conversions of TimeSpan values.
    /// </summary>
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Gets the whole milliseconds of the value as an int.
        /// </summary>
        public static int ToInt32Milliseconds(this TimeSpan value)
        {
            return (int)value.TotalMilliseconds;
        }
    }

    /// <summary>
    /// The library's texts.
    /// </summary>
    public static class SR
    {
        /// <summary>
        /// The messages of exceptions.
        /// </summary>
        public static class Exceptions
        {
            public static string VistALinkConnectionIsAlreadyOpen() { return "The VistALink connection is already open."; }

            public static string GeneralNetworkError() { return "A network error occurred while communicating with the VistA server."; }

            public static string ServerFailureWhileClosingConnection() { return "The VistA server failed to close the connection."; }
        }
    }
}
