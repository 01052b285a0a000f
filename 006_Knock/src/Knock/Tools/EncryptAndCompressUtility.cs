/*
 * Each method opens a new temp file, streams the data through a chain of wrappers, and returns the
 * file once every wrapper is disposed. Encrypting writes input, then gzip, then AES, then the
 * file. Decrypting reads input, then AES, then gunzip, into the file, in the reverse order. So a
 * file made by one method is read back by the other with the same key and IV.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Knock.Tools
{
    /// <summary>
    /// Turns a stream into a gzip-compressed, AES-encrypted temp file and back. The caller owns and
    /// deletes the temp file returned.
    /// </summary>
    public static class EncryptAndCompressUtility
    {
        public static FileEx.TempFile EncryptAndCompress(Stream input, byte[] key, byte[] iv)
        {
            var tempFile = new FileEx.TempFile(FileEx.GetTempFile());
            using (var aes = Encryption.Create(key, iv))
            using (var output = new FileStream(tempFile.FileName, FileMode.Create, FileAccess.Write))
            using (var encrypt = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
            using (var compress = new GZipStream(encrypt, CompressionMode.Compress))
            {
                // The using blocks dispose the gzip stream before the crypto stream, so gzip's
                // trailer is encrypted and the final padded block is written before the file
                // closes.
                input.CopyTo(compress);
            }
            return tempFile;
        }

        public static FileEx.TempFile DecryptAndDecompress(Stream input, byte[] key, byte[] iv)
        {
            var tempFile = new FileEx.TempFile(FileEx.GetTempFile());
            using (var aes = Encryption.Create(key, iv))
            using (var decrypt = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
            using (var decompress = new GZipStream(decrypt, CompressionMode.Decompress))
            using (var output = new FileStream(tempFile.FileName, FileMode.Create, FileAccess.Write))
            {
                decompress.CopyTo(output);
            }
            return tempFile;
        }
    }
}
