using System;

namespace StorageUtils
{
    /// <summary>
    /// Describing the operation that the EncryptDecrypt method of the Encryptor class should perform.
    /// </summary>
    [Flags]
    enum EncryptionFlag
    {
        None = 0,
        Decrypt = 0x0001,
        /// <summary>
        /// Covers every low 16-bit flag except Decrypt's bit, so the two never overlap; combined
        /// they equal 0xFFFF.
        /// </summary>
        Encrypt = 0xFFFE,
    }

    enum ErrorCode
    {
        OK = 0,
        InvalidOperation = 0x0001,
        SourceFileNotFound = 0x0002,
        FileReadError = 0x0003,
        FileEmpty = 0x0004,
        FileWriteError = 0x0005,
        DecryptionError = 0x0006,
        EncryptionError = 0x0007,
        IntegrityError = 0x0008,
        DestinationFileFoundAndEqual = 100
    }
}
