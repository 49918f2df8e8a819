/*
 * Writes go to a uniquely named temporary file beside the target, which is flushed to disk and
 * then swapped over the target. If the swap fails with an IO or access error, it is retried after
 * increasing delays. Reads open the file with sharing that still lets others write or delete it.
 * All reads and writes here run under the one process-wide FileLock, so within a process they
 * never overlap. A leftover temporary file is deleted whenever the swap did not consume it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace BravoTo.Module.Common.Helpers
{
    /// <summary>
    /// Write-temp-then-rename file I/O with FileLock serialization and retry on swap failure.
    /// A crash mid-write leaves the previous file intact, never a truncated one.
    /// </summary>
    public static class AtomicFile
    {
        /// <summary>
        /// Public so outside code can hold it across a read-modify-write sequence; C# lock is
        /// re-entrant on the same thread, so calling these methods while holding it does not
        /// deadlock.
        /// </summary>
        public static readonly object FileLock = new object();

        /// <summary>
        /// No byte order mark is written; ReadAllText still honours one if a file has it.
        /// </summary>
        private static readonly Encoding DefaultEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        /// <summary>
        /// Five waits give six attempts in all, with at most 1550 ms of sleeping before the last
        /// exception propagates.
        /// </summary>
        private static readonly int[] RetryDelaysMs = { 50, 100, 200, 400, 800 };

        public static void WriteAllText(string path, string contents, Encoding? encoding = null)
        {
            WriteAllBytes(path, (encoding ?? DefaultEncoding).GetBytes(contents));
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            lock (FileLock)
            {
                var directory = Path.GetDirectoryName(path);
                // GetDirectoryName returns an empty string for a bare name such as "data.json", so
                // the temporary file goes to the current directory, where that relative target
                // also lives.
                if (string.IsNullOrEmpty(directory))
                {
                    directory = ".";
                }

                var tempFile = Path.Combine(directory, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // CreateNew throws instead of overwriting if the name somehow exists already.
                    using (var stream = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        // Flush(true) pushes the bytes to disk before the swap, so the renamed
                        // file is fully written rather than still sitting in cache.
                        stream.Flush(true);
                    }

                    SwapWithRetry(tempFile, path);
                }
                finally
                {
                    // After a successful swap the temporary name is gone; this only cleans up when
                    // writing or swapping threw, and a delete error is swallowed so it cannot
                    // replace the original exception.
                    if (File.Exists(tempFile))
                    {
                        try { File.Delete(tempFile); } catch { }
                    }
                }
            }
        }

        public static string ReadAllText(string path, Encoding? encoding = null)
        {
            lock (FileLock)
            {
                using (var stream = OpenShared(path))
                using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static byte[] ReadAllBytes(string path)
        {
            lock (FileLock)
            {
                using (var stream = OpenShared(path))
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static FileStream OpenShared(string path)
        {
            // Sharing Write and Delete lets another process write, replace or delete the file
            // while it is open here.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write);
        }

        private static void SwapWithRetry(string tempFile, string path)
        {
            // There is no loop bound: the loop ends either by returning on success or when the
            // exception filter stops matching on the sixth failure and lets it propagate.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // File.Replace requires an existing destination, which is why there is a
                        // branch; a null backup name means no copy of the old file is kept.
                        File.Replace(tempFile, path, null);
                    }
                    else
                    {
                        File.Move(tempFile, path);
                    }

                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                                           && attempt < RetryDelaysMs.Length)
                {
                    // The attempt number indexes the delay table: the first failure waits 50 ms
                    // and the fifth waits 800 ms.
                    Thread.Sleep(RetryDelaysMs[attempt]);
                }
            }
        }
    }
}
