using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.Notifications.Library
{
    /// <summary>
    /// FileEncryption can be used as a helper class for hashing and compressing files or obtaining a base-64 encoded hash.
    /// </summary>
    public static class FileEncryption
    {
        /// <summary>
        /// Generates a file containing hashes.
        /// </summary>
        /// <param name="path">The path to the file containing the data.</param>
        /// <param name="outputPath">The path to send the hashed data to.</param>
        public static void GenerateHashFile(string path, string outputPath)
        {
            // Writes one base64 SHA-256 hash per input line, joined by "\n" with no trailing
            // newline. Each hash matches GetHashSha256 on the same text.
            List<string> lines = new();

            foreach (string? line in File.ReadLines(path))
            {
                lines.Add(GetHashSha256(line));
            }
            File.WriteAllText(outputPath, string.Join("\n", lines));
        }

        /// <summary>
        /// Produces a base-64 encoded string of a SHA-256 hash of the given text.
        /// </summary>
        /// <param name="text">The text to hash.</param>
        /// <returns></returns>
        public static string GetHashSha256(string text)
        {
            // UTF-8 input; the result is always 44 characters long.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using SHA256 hasher = SHA256.Create();
            return Convert.ToBase64String(hasher.ComputeHash(bytes));
        }


        /// <summary>
        /// Compresses a file found at the given path to the output path.
        /// </summary>
        /// <param name="path">The path to the file to be compressed.</param>
        /// <param name="outputPath">The output path to where the compressed file will save to.</param>
        public static void CompressFile(string path, string outputPath)
        {
            MemoryStream mi = new(File.ReadAllBytes(path));
            MemoryStream mo = new();
            mi.Position = 0;
            mo.Position = 0;

            // leaveOpen keeps mo usable after gz is disposed. Disposing gz writes the final gzip
            // block, which must happen before mo.ToArray.
            using (GZipStream gz = new(mo, CompressionLevel.Optimal, true))
            {
                mi.CopyTo(gz);
                mo.Flush();
                mi.Flush();
                gz.Flush();
            }

            // base64 and write it.
            string compressedSerials = Convert.ToBase64String(mo.ToArray());

            mi.Close();
            mo.Close();

            File.WriteAllText(outputPath, compressedSerials);
        }

        /// <summary>
        /// Reads a compressed resource within the Resource
        /// </summary>
        /// <param name="resource"></param>
        public static string DecompressResource(string resource)
        {
            // Expects base64 of gzip data; StreamReader decodes the text as UTF-8 unless a byte
            // order mark says otherwise.
            using (MemoryStream outStream = new(Convert.FromBase64String(resource)))
            using (GZipStream gz2 = new(outStream, CompressionMode.Decompress, true))
            using (StreamReader sr = new(gz2))
            {
                string s2 = sr.ReadToEnd();
                outStream.Close();
                return s2;
            }
        } 

    }
}
