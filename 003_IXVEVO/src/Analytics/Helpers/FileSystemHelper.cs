/*
 * Wraps one file path with operations to write JSON or text, read, delete, check existence and
 * age, and rename, and serialises these operations per path within the process. Every instance
 * gets its lock object from a static dictionary keyed by the full path, so instances built for the
 * same path share one lock. The typed CreateOrUpdate serialises to JSON and passes the text to the
 * string overload, and ConvertToJson reads back through ReadAllText. Most operations swallow
 * exceptions and report false, an empty string or default instead of throwing.
 */
using IXVEVO.Analytics.DataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.Analytics.Helpers
{
    internal class FileSystemHelper
    {
        private readonly object _fileLock;
        /// <summary>
        /// Maps each full path to its lock object. All instances share it, and GetFileLock guards
        /// it by locking on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, object> _fileLocks;
        /// <summary>
        /// Serialises constructor bodies. The dictionary has its own guard inside GetFileLock.
        /// </summary>
        private static readonly object _instanceLock;
        private readonly FileInfo _fileInfo;

        public string FileFullName => this._fileInfo.FullName;

        static FileSystemHelper()
        {
            _instanceLock = new object();
            _fileLocks = new Dictionary<string, object>();
        }

        public FileSystemHelper(string fileFullName)
            : this(new FileInfo(fileFullName))
        {
        }

        public FileSystemHelper(FileInfo fileInfo)
        {
            lock (_instanceLock)
            {
                this._fileInfo = fileInfo;

                // FullName resolves relative paths, so "a.txt" and the full path of that file in
                // the current directory get the same lock. Keys are compared as exact strings, so
                // a path spelled with different letter case gets a separate lock.
                this._fileLock = this.GetFileLock(this._fileInfo.FullName);
            }
        }

        public virtual bool CreateOrUpdate<T>(T data)
        {
            // The string overload takes this same lock again. Monitor locks are re-entrant for the
            // owning thread, so the nested call does not deadlock.
            lock (this._fileLock)
            {
                try
                {
                    // Output is compact and leaves out null properties. For example, an object
                    // with Name = "x" and Id = null is written as {"Name":"x"}.
                    var serializeSetting = new JsonSerializerSettings
                    {
                        Formatting = Formatting.None,
                        NullValueHandling = NullValueHandling.Ignore,
                    };


                    var content = JsonConvert.SerializeObject(data, serializeSetting);

                    return this.CreateOrUpdate(content);
                }
                catch (Exception)
                {
                }

                return false;
            }
        }

        public virtual bool CreateOrUpdate(string content)
        {
            lock (this._fileLock)
            {
                try
                {
                    // Refreshes so that Directory and the open below see the file system as it is
                    // now, not a cached state.
                    this._fileInfo.Refresh();

                    var directory = this._fileInfo.Directory;
                    if (directory.Exists == false)
                    {
                        directory.Create();
                    }

                    // Windows File Sample Codes: File I/O 
                    // https://docs.microsoft.com/en-us/windows/win32/fileio/file-input-output
                    // https://msdn.microsoft.com/en-us/library/windows/desktop/bb776839(v=vs.85).aspx
                    using (var stream = this._fileInfo.Open(
                        FileMode.OpenOrCreate,
                        FileAccess.Write,
                        FileShare.ReadWrite))
                    {
                        using (var sw = new StreamWriter(stream))
                        {
                            // OpenOrCreate keeps the existing bytes. Truncating here stops shorter
                            // new content from leaving the tail of the old content behind.
                            stream.SetLength(0);

                            // will close sw and stream
                            sw.WriteLine(content);
                        }
                    }

                    return true;
                }
                catch (Exception)
                {
                }

                // Any failure, such as access denied or an invalid path, ends here with false. The
                // exception is neither logged nor rethrown.
                return false;
            }
        }

        public bool Delete()
        {
            lock (this._fileLock)
            {
                try
                {
                    this._fileInfo.Refresh();
                    // FileInfo.Delete does not throw for a missing file, so deleting an absent
                    // file still returns true.
                    this._fileInfo.Delete();

                    return true;
                }
                catch (Exception)
                {
                }

                return false;
            }
        }

        public bool Exists()
        {
            lock (this._fileLock)
            {
                try
                {
                    this._fileInfo.Refresh();

                    return this._fileInfo.Exists;
                }
                catch (IOException)
                {
                    /*
                     * File can't be found.
                     */
                    return false;
                }
            }
        }

        /// <summary>
        /// 讀取檔案文字內容
        /// </summary>
        /// <returns></returns>
        public virtual string ReadAllText()
        {
            // Stays empty when the file is missing or reading fails, so callers cannot tell those
            // cases apart from an empty file.
            var data = string.Empty;

            // The read takes the file's lock, so it never runs during a write in this process.
            lock (this._fileLock)
            {
                try
                {
                    this._fileInfo.Refresh();

                    if (this._fileInfo.Exists)
                    {
                        // Windows File Sample Codes: File I/O 
                        // https://docs.microsoft.com/en-us/windows/win32/fileio/file-input-output
                        // https://msdn.microsoft.com/en-us/library/windows/desktop/bb776839(v=vs.85).aspx
                        using (var stream = this._fileInfo.Open(
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite))
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                data = reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return data;
        }

        /// <summary>
        /// 讀取檔案文字內容，再轉成 Json 物件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T ConvertToJson<T>()
        {
            try
            {
                var data = this.ReadAllText();

                // Malformed JSON throws here and the method returns default(T). A missing or
                // unreadable file reaches this call as an empty string.
                return JsonConvert.DeserializeObject<T>(data);
            }
            catch (Exception)
            {
            }

            return default(T);
        }

        public bool IsOldFile(TimeSpan timeSpan)
        {
            if (this.Exists())
            {
                // Example: with a one-hour span, a file last written at 10:00 and checked at 11:30
                // gives 11:00 < 11:30, so it counts as old. A missing file always counts as old.
                if (DateTime.Now > this._fileInfo.LastWriteTime.Add(timeSpan))
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        public string GetFileName()
        {
            this._fileInfo.Refresh();

            return Path.GetFileNameWithoutExtension(this._fileInfo.Name);
        }

        public string GetFileNameWithExtension()
        {
            this._fileInfo.Refresh();

            return this._fileInfo.Name;
        }

        public string GetFileExtension()
        {
            this._fileInfo?.Refresh();

            // Convert.ToBoolean turns a null bool? into false. A missing file therefore yields an
            // empty string instead of the path's extension.
            return Convert.ToBoolean(this._fileInfo?.Exists) ? this._fileInfo?.Extension : string.Empty;
        }

        public DirectoryInfo GetFileDirectory()
        {
            return this._fileInfo.Directory;
        }

        public void RenameFile(string newFileFullName)
        {
            this._fileInfo?.Refresh();

            // Renaming a file that does not exist silently does nothing.
            if (!Convert.ToBoolean(this._fileInfo?.Exists))
            {
                return;
            }

            // MoveTo repoints this FileInfo to the new path, so FileFullName reports the new name
            // afterwards. Errors from MoveTo, such as an existing target, reach the caller.
            this._fileInfo.MoveTo(newFileFullName);
            this._fileInfo.Refresh();
        }

        private object GetFileLock(string key)
        {
            try
            {
                // Enter, with Exit in the finally block, works like a lock statement on the
                // dictionary. Two threads therefore cannot both add an entry for the same key.
                System.Threading.Monitor.Enter(_fileLocks);

                if (!_fileLocks.ContainsKey(key))
                {
                    _fileLocks[key] = new object();
                }

                return _fileLocks[key];
            }
            finally
            {
                System.Threading.Monitor.Exit(_fileLocks);
            }
        }
    }
}
