/*
 * Holds one file's path, timestamps, size, SHA-256 and MD5 hash strings, signature and machine id,
 * and defines the exception for security failures; nothing here computes or checks these values.
 */
using System;

namespace BingXTrader
{
    /// <summary>
    /// Данные целостности DLL файлов
    /// </summary>
    public class DllIntegrityData
    {
        public string FilePath { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastModified { get; set; }
        public long FileSize { get; set; }
        public string Sha256Hash { get; set; }
        public string Md5Hash { get; set; }
        public string DigitalSignature { get; set; }
        public string MachineId { get; set; }
    }

    /// <summary>
    /// Исключение безопасности
    /// </summary>
    public class SecurityException : Exception
    {
        public SecurityException(string message) : base(message) { }
        /// <summary>
        /// Keeps the original error as the inner exception, so its type and stack trace survive.
        /// </summary>
        public SecurityException(string message, Exception innerException) : base(message, innerException) { }
    }
}
