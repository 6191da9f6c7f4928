/*
 * Gzip-compresses an in-memory stream into a new one: Compress makes the target and a leave-open
 * GZipStream, and Squash rewinds the input, copies it through, then disposes the compressor so the
 * gzip trailer is written while the target stays open.
 */
namespace IXVEVO.NetworkProxy.Compression
{
    using System;
    using System.IO;
    using System.IO.Compression;

    internal static class GZip
    {
        public static MemoryStream Compress(MemoryStream contentStream)
        {
            MemoryStream targetStream = new MemoryStream();
            Squash(new GZipStream(targetStream, CompressionMode.Compress, true), contentStream);
            // The writes leave this stream's position at its end, so callers must rewind it before
            // reading the compressed bytes.
            return targetStream;
        }

        private static void Squash(Stream compressionStream, MemoryStream contentStream)
        {
            try
            {
                contentStream.Position = 0;
                contentStream.CopyTo(compressionStream);
                contentStream.Flush();
                compressionStream.Flush();
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                compressionStream?.Dispose();
            }
        }

    }

}
