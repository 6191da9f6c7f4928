/*
 * Wraps one file's FileInfo for text reads, overwriting writes and deletion, and adds static
 * directory and file helpers. Both constructors refuse a missing path with a plain Exception, so
 * the instance methods start with FileInfo set. Reads call Refresh first because FileInfo caches
 * its Exists state, and a missing file throws instead of returning empty text. Caught exceptions
 * are rethrown to the caller.
 */
using System;
using System.IO;

namespace IXVEVO.SmartHealthLib.Utils
{
    class FileManager
    {
        #region Properties
        public FileInfo FileInfo
        {
            get;
            private set;
        }

        public String FilePath
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Only the path string is checked. Creating a FileInfo does not touch the disk, so a path
        /// that does not exist yet is accepted.
        /// </summary>
        public FileManager(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                this.FileInfo = new FileInfo(filePath);
            }
            else
            {
                throw new Exception("File-path cannot be 'Null/Empty'");
            }
        }

        public FileManager(FileInfo fileInfo)
        {
            if (fileInfo != null)
            {
                this.FileInfo = fileInfo;
            }
            else
            {
                throw new Exception("File-path cannot be 'Null/Empty'");
            }
        }

        /// <summary>
        /// Returns false for a missing directory and also for a path that names a file rather than
        /// a directory.
        /// </summary>
        public static bool DirectoryExist(string dirName)
        {
            try
            {
                DirectoryInfo d = new DirectoryInfo(dirName);
                return d.Exists;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Create does nothing when the directory already exists, and it also creates any missing
        /// parent directories.
        /// </summary>
        public static DirectoryInfo CreateDirectory(string path)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                dirInfo.Create();
                return dirInfo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Returns false without logging when no file exists at the path. It returns true only
        /// after File.Delete succeeds.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            bool fileDeleted = false;
            try
            {
                if (File.Exists(path))
                {
                    LogWrapper.WriteLog("Delete file at path:" + path);
                    File.Delete(path);
                    fileDeleted = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return fileDeleted;
        }

        #region Methods
        public string ReadToEnd()
        {
            string fileContent = string.Empty;
            StreamReader reader = null;
            try
            {
                if (this.FileInfo != null)
                {
                    this.FileInfo.Refresh();
                    if (this.FileInfo.Exists)
                    {
                        reader = FileInfo.OpenText();
                        fileContent = reader.ReadToEnd();

                        // Removes leading and trailing whitespace, including the final line break
                        // WriteAllText adds; empty content stays empty.
                        fileContent = string.IsNullOrEmpty(fileContent) ? fileContent : fileContent.Trim();
                    }
                    else
                    {
                        throw new Exception(string.Format("No file found at path '{0}'", FileInfo.FullName));
                    }
                }
                else
                {
                    throw new Exception("FileInfo cannot be 'NULL'");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }
            return fileContent;
        }

        /// <summary>
        /// Overwrites the file (append false) using StreamWriter's default UTF-8 without a byte
        /// order mark, and writes a line break after content. Returns true on success; failures
        /// throw instead of returning false.
        /// </summary>
        public bool WriteAllText(string content)
        {
            StreamWriter writer = null;

            try
            {
                using (writer = new StreamWriter(this.FileInfo.FullName, false))
                {
                    writer.WriteLine(content);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite, so a file that another process holds open for writing
        /// can still be read. Unlike ReadToEnd, the text is not trimmed.
        /// </summary>
        public string ReadToEndWithPermission()
        {
            string fileContent = string.Empty;
           
            try
            {
                if (this.FileInfo != null)
                {
                    this.FileInfo.Refresh();
                    if (this.FileInfo.Exists)
                    {
                        using (FileStream stream = this.FileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                fileContent = reader.ReadToEnd();
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("No file found at path '{0}'", this.FileInfo.FullName));
                    }
                }
                else
                {
                    throw new Exception("FileInfo cannot be 'NULL'");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return fileContent;
        }


        /// <summary>
        /// Logs the full path, then delegates to DeleteFile, so a missing file returns false.
        /// </summary>
        internal bool Delete()
        {
            LogWrapper.WriteLog("Delete :" + this.FileInfo.FullName);
            return DeleteFile(this.FileInfo.FullName);
        }

        #endregion

    }
}
