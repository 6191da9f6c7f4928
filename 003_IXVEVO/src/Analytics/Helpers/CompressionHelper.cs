/*
 * GZip-compresses the whole contents of a MemoryStream into a new MemoryStream, logging and
 * rethrowing any failure during the copy.
 */
using log4net;
using System;
using System.IO;
using System.IO.Compression;

namespace IXVEVO.Analytics.Helpers
{
    internal static class CompressionHelper
    {
        private static readonly ILog LOG = log4net.LogManager.GetLogger(typeof(CompressionHelper));

        internal static MemoryStream Compress(MemoryStream contentStream)
        {
            var outputStream = new MemoryStream();
            // leaveOpen true keeps outputStream usable after Squash disposes the GZipStream, and
            // that disposal writes the final gzip block. outputStream is left positioned at its
            // end, so callers must rewind before reading.
            Squash(new GZipStream(outputStream, CompressionMode.Compress, true), contentStream);
            return outputStream;
        }
        private static void Squash(Stream compressionStream, MemoryStream contentStream)
        {
            try
            {
                // Rewinding makes the copy include everything the caller wrote, whatever the
                // stream's current position.
                contentStream.Position = 0;
                contentStream.CopyTo(compressionStream);
                contentStream.Flush();
                compressionStream.Flush();
            }
            catch (Exception e)
            {
                LOG.Error("Error compressing record: " + e.Message);
                throw;
            }
            finally
            {
                compressionStream?.Dispose();
            }
        }
    }
}
