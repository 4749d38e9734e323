/*
 * Encrypts or decrypts a whole text file into another file, with a SHA-256 integrity check built
 * into the encrypted form. EncryptDecrypt reads the source through ReadFile, transforms it with
 * Encrypt or Decrypt under the class pass phrase, then clears and deletes the destination with
 * DeleteFile and writes it with WriteFile, turning failures into ErrorCode values instead of
 * exceptions. The encrypted form is Base64 of AES ciphertext over the UTF-8 text followed by that
 * text's 32-byte SHA-256 hash, so Decrypt can detect a wrong key or altered data. Log lines go to
 * Logger tagged with the static _origin, which the five-argument overload sets and which stays in
 * effect for later calls.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace StorageUtils
{
    public class Encryptor
    {
        /// <summary>
        /// Hashed with SHA-256 in both directions to form the 32-byte AES key; changing it makes
        /// previously encrypted files fail the padding or integrity check.
        /// </summary>
        private const string PassPhrase = "<encryption-passphrase>";        // can be any string
        private const int Keysize = 256;
        private const int DerivationIterations = 1000;
        /// <summary>
        /// Output can be read back only by a Decrypt that uses the same pass phrase.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            return Encrypt(plainText, PassPhrase);
        }

        public static string Decrypt(string encryptedText)
        {
            return Decrypt(encryptedText, PassPhrase);
        }

        /// <summary>
        /// Decrypt (bit 0) is tested before Encrypt (0xFFFE, which needs all of bits 1 to 15 set),
        /// so flags 0xFFFF decrypts, 0xFFFE encrypts, and flags 2 matches neither and returns
        /// InvalidOperation. A non-blank origin replaces the log tag for this and all later calls.
        /// </summary>
        public static int EncryptDecrypt(long flags, string source, string destination, string origin, string options)
        {
            if (!String.IsNullOrWhiteSpace(origin))
            {
                _origin = origin;
            }
            LogInfo("{0} -> {1}", source, destination);

            // Currently, options is not really used.
            if (IsFlagSet(flags, (long)EncryptionFlag.Decrypt)) {
                return EncryptDecrypt(flags, source, destination);
            } else if (IsFlagSet(flags, (long)EncryptionFlag.Encrypt)) {
                return EncryptDecrypt(flags, source, destination);
            } else {
                LogError("Incorrect request: ({0})", flags);
                return (int)ErrorCode.InvalidOperation;
            }
        }
        
        /// <summary>
        /// Returns OK when the destination ends up holding the transformed source, including when a
        /// decrypted destination already matched and was left untouched; otherwise returns the
        /// ErrorCode of the first failing step. An existing destination is only logged here, not
        /// treated as an error.
        /// </summary>
        public static int EncryptDecrypt(long flags, string source, string destination)
        {
            
            if (File.Exists(destination))
            {
                LogInfo("Destination file already exists: {0}", destination);
            }
            if (!File.Exists(source))
            {
                LogError("Source file not found: {0}", source);
                return (int)ErrorCode.SourceFileNotFound;
            }
            string text_from_source;
            int result;

            if (IsFlagSet(flags, (long)EncryptionFlag.Decrypt))
            {
                result = ReadFile(source, out text_from_source);
                if (result == (int)ErrorCode.OK)
                {
                    string text_from_decryption = null;
                    try
                    {
                        text_from_decryption = Decrypt(text_from_source);
                    }
                    catch (IntegrityException e)
                    {
                        LogError("Integrity check failed for source file {0}: {1}", source, e.Message);
                        result = (int)ErrorCode.IntegrityError;

                    }
                    catch (Exception e)
                    {
                        // Other failures, such as malformed Base64 or a cryptographic error whose
                        // message reports invalid padding, become DecryptionError; the padding
                        // case adds a hint about the ini files to the log.
                        var padding_invalid_hint = (!string.IsNullOrWhiteSpace(e.Message) && e.Message.StartsWith("Padding is invalid")) ? 
                            "Make sure that you use the latest ini files" : "";
                        LogError("Cannot parse source file {0}: {1} {2}", source, e.Message, padding_invalid_hint);
                        if (e.InnerException != null)
                        {
                            LogError("Inner Exception: {0} | {1}", e.InnerException.Message, e.InnerException.StackTrace);
                        }
                        result = (int)ErrorCode.DecryptionError;
                    }
                    // Decrypted text that is only whitespace counts as an empty file, so nothing
                    // is written.
                    if (result == (int)ErrorCode.OK && string.IsNullOrWhiteSpace(text_from_decryption))
                    {
                        result = (int)ErrorCode.FileEmpty;
                    }
                    if (result == (int)ErrorCode.OK && File.Exists(destination))
                    {
                        string destination_content;
                        // an empty or unreadable destination is simply overwritten
                        if (ReadFile(destination, out destination_content) == (int)ErrorCode.OK && destination_content.Equals(text_from_decryption))
                        {
                            LogInfo("Destination file found and equal");
                            // This interim code skips the delete and write so an identical
                            // destination is left as it is; it is turned back into OK at the end.
                            result = (int)ErrorCode.DestinationFileFoundAndEqual;
                        }
                    }
                    if (result == (int)ErrorCode.OK)
                    {
                        // Deleting first clears ReadOnly and Hidden, so the write is not blocked
                        // by a read-only destination; if the write then fails, the destination is
                        // left absent.
                        result = DeleteFile(destination);
                    }
                    if (result == (int)ErrorCode.OK)
                    {
                        result = WriteFile(destination, text_from_decryption);
                    }
                }

            }
            else if (IsFlagSet(flags, (long)EncryptionFlag.Encrypt))
            {
                result = ReadFile(source, out text_from_source);
                if (result == (int)ErrorCode.OK)
                {
                    string text_from_encryption = null;
                    try
                    {
                        // Unlike decryption there is no compare-and-skip step: the destination is
                        // replaced whenever encryption succeeds.
                        text_from_encryption = Encrypt(text_from_source);
                    }
                    catch (Exception e)
                    {
                        LogError("Cannot process source file {0}: {1}", source, e.Message);
                        if (e.InnerException != null)
                        {
                            LogError("Details: {0} | {1}", e.InnerException.Message, e.InnerException.StackTrace);
                        }
                        result = (int)ErrorCode.EncryptionError;
                    }
                    if (result == (int)ErrorCode.OK)
                    {
                        if (string.IsNullOrWhiteSpace(text_from_encryption))
                        {
                            result = (int)ErrorCode.FileEmpty;
                        }
                        if (result == (int)ErrorCode.OK)
                        {
                            result = DeleteFile(destination);
                        }
                        if (result == (int)ErrorCode.OK)
                        {
                            result = WriteFile(destination, text_from_encryption);
                        }
                    }
                }

            }
            else
            {
                LogError("Invalid operation: {0}", flags);
                result = (int)ErrorCode.InvalidOperation;
            }
            // Folds the skip-write case into success so callers see OK for an unchanged
            // destination.
            if (result == (int)ErrorCode.DestinationFileFoundAndEqual)
            {
                result = (int)ErrorCode.OK;
            }

            return result;
        }



        /// <summary>
        /// Example: ReadOnly | Hidden | Archive minus ReadOnly | Hidden leaves Archive.
        /// </summary>
        private static System.IO.FileAttributes RemoveAttribute(System.IO.FileAttributes attributes, System.IO.FileAttributes attributesToRemove)
        {
            return attributes & ~attributesToRemove;
        }

        /// <summary>
        /// A path that does not exist returns OK, so a missing destination is no error; a failure
        /// to clear attributes or delete becomes FileWriteError because it would block the
        /// following write.
        /// </summary>
        private static int DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    // destination may be readonly or hidden
                    System.IO.FileAttributes attributes = System.IO.File.GetAttributes(path);

                    if ((attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly ||
                    (attributes & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden)
                    {
                        attributes = RemoveAttribute(attributes, System.IO.FileAttributes.ReadOnly | System.IO.FileAttributes.Hidden);
                        System.IO.File.SetAttributes(path, attributes);
                    }
                    // delete exists destination file
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    LogError("Cannot delete destination file {0}: {1}", path, e.Message);
                    return (int)ErrorCode.FileWriteError;
                }
            }
            return (int)ErrorCode.OK;
        }

        /// <summary>
        /// Whitespace-only content returns FileEmpty with text still set; on an exception text is
        /// null and FileReadError is returned. Callers go on only when OK comes back.
        /// </summary>
        private static int ReadFile(string path, out string text)
        {
            try
            {
                text = System.IO.File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text))
                {
                    LogError("Source file is empty ({0})", path);
                    return (int)ErrorCode.FileEmpty;
                }
            }
            catch (Exception exc)
            {
                LogError("Cannot read source file {0}: {1}", path, exc.Message);
                text = null;
                return (int)ErrorCode.FileReadError;
            }
            return (int)ErrorCode.OK;
        }

        private static int WriteFile(string destination, string text)
        {
            try
            {
                System.IO.File.WriteAllText(destination, text);
            }
            catch (Exception e)
            {
                LogError("Cannot write to destination file {0}: {1}", destination, e.Message);
                return (int)ErrorCode.FileWriteError;
            }
            return (int)ErrorCode.OK;
        }




        // wait with timeout
        private static bool WaitFileCreated(string filePath, int timeoutSec)
        {
            // Polls once per second, up to timeoutSec checks, for the file to exist with a nonzero
            // length; with timeoutSec 3 it returns false after about three seconds, and with 0 or
            // less it returns false without checking.
            for (int i = 0; i < timeoutSec; i++)
            {
                if (File.Exists(filePath))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    long len = fileInfo.Length;
                    if (len > 0)
                    {
                        return true;
                    }
                }
                System.Threading.Thread.Sleep(1000);  // sleep for 1 sec
            }
            return false;
        }



        /// <summary>
        /// The bytes before Base64 are the AES ciphertext of the UTF-8 text followed by its SHA-256
        /// hash, padded to 16-byte blocks; for example 10 bytes of text plus 32 of hash is 42
        /// bytes, padded to 48, giving 64 Base64 characters.
        /// </summary>
        public static string Encrypt(string originalText, string passPhrase)
        {
            string base64Text = null;

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(originalText);
            HashAlgorithm hashAlgorithm = SHA256.Create("System.Security.Cryptography.SHA256Cng");
            byte[] savedHashBytes = hashAlgorithm.ComputeHash(plainTextBytes);
            SymmetricAlgorithm aes = System.Security.Cryptography.Aes.Create();
            // The same SHA-256 instance that hashed the plaintext now hashes the pass phrase, and
            // its 32-byte output becomes the 256-bit key.
            aes.Key = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(passPhrase));
            // Decrypt sets the identical IV; changing one without the other stops existing files
            // from decrypting.
            aes.IV = new byte[16];

            using (MemoryStream mem_stream = new MemoryStream())
            {
                using (CryptoStream crypt_stream = new CryptoStream(mem_stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    crypt_stream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    crypt_stream.Write(savedHashBytes, 0, savedHashBytes.Length);
                    // Writes the padded last block, so the memory stream holds the complete
                    // ciphertext only after this call.
                    crypt_stream.FlushFinalBlock();
                    base64Text = Convert.ToBase64String(mem_stream.ToArray());
                }
            }
            return base64Text;
        }

        /// <summary>
        /// Reverses Encrypt: Base64 decode, AES decrypt with the same key and IV, then split off
        /// the last 32 bytes as the stored hash. Throws FormatException for non-Base64 input, a
        /// cryptographic exception for bad padding, and IntegrityException for short data or a hash
        /// mismatch; EncryptDecrypt maps these to ErrorCode values.
        /// </summary>
        public static string Decrypt(string encryptedText, string passPhrase)
        {
            string conversionResult = null;

            var cipherTextBytes = Convert.FromBase64String(encryptedText);
            HashAlgorithm hashAlgorithm = SHA256.Create("System.Security.Cryptography.SHA256Cng");
            SymmetricAlgorithm aes = System.Security.Cryptography.Aes.Create();
            aes.Key = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(passPhrase));
            aes.IV = new byte[16];

            using (MemoryStream mem_stream = new MemoryStream())
            {
                using (CryptoStream crypt_stream = new CryptoStream(mem_stream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    crypt_stream.Write(cipherTextBytes, 0, cipherTextBytes.Length);
                    crypt_stream.FlushFinalBlock();
                    byte[] streamData = mem_stream.ToArray();
                    int hashBytesLength = 32;
                    // Example: 42 decrypted bytes give text at bytes 0 to 9 and the hash at bytes
                    // 10 to 41; fewer than 32 bytes cannot hold the hash.
                    int plainTextStreamLength = streamData.Length - hashBytesLength;

                    if (plainTextStreamLength >= 0)
                    {
                        byte[] savedHashBytes = new byte[hashBytesLength];
                        System.Array.Copy(streamData, plainTextStreamLength, savedHashBytes, 0, hashBytesLength);
                        byte[] plainTextHashBytes = hashAlgorithm.ComputeHash(streamData, 0, plainTextStreamLength);
                        // The data passed the padding check, but the text does not match the hash
                        // it was saved with.
                        if (!plainTextHashBytes.SequenceEqual(savedHashBytes))
                        {
                            throw new IntegrityException("Invalid Hash Value");
                        }
                        conversionResult = Encoding.UTF8.GetString(streamData, 0, plainTextStreamLength);
                    }
                    else
                        throw new IntegrityException("Invalid Hash Length");

                }
            }
            return conversionResult;
        }



        /// <summary>
        /// True only if every bit of flag is set in flags, so testing Encrypt (0xFFFE) against
        /// flags 2 fails, while testing 0 always succeeds.
        /// </summary>
        protected static bool IsFlagSet(long flags, long flag)
        {
            return ((flags & flag) == flag);
        }

        /// <summary>
        /// Origin column of every line these helpers log; being static, one caller's origin
        /// persists in the process until another non-blank origin replaces it.
        /// </summary>
        private static string _origin = "null";

        /// <summary>
        /// Each helper forwards to Logger with _origin; whether anything is written depends on
        /// Logger's configured level.
        /// </summary>
        private static void LogError(string message, params object[] args)
        {
            Logger.Error(_origin, message, args);
        }

        private static void LogWarning(string message, params object[] args)
        {
            Logger.Warning(_origin, message, args);
        }

        private static void LogInfo(string message, params object[] args)
        {
            Logger.Info(_origin, message, args);
        }
    }
    
    /// <summary>
    /// Thrown by Decrypt for data too short to hold a hash or failing the hash check, so
    /// EncryptDecrypt can report IntegrityError apart from other decryption failures.
    /// </summary>
    [Serializable]
    class IntegrityException : Exception
    {
        public IntegrityException()
        {
        }

        public IntegrityException(string message) : base(message)
        {
        }

        /// <summary>
        /// Serialization constructor that goes with the Serializable attribute.
        /// </summary>
        protected IntegrityException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public IntegrityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
