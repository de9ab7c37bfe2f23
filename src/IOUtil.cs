/*
 * Wraps file, folder and zip operations so that the public methods return true or false and report
 * the reason in errMsg, turning the exceptions they catch into fixed messages. Paths are first
 * turned into FileInfo or DirectoryInfo through GetFileInfo and GetDirectoryInfo, which reject
 * blank paths. Creation builds in layers: CreatFile deletes an old file when asked, makes the
 * parent folder through CreateDirectory, then creates an empty file, and CreateDirectory can
 * delete and remake a folder or give it a restricted access list. CopyTo, Compress and Uncompress
 * clear or prepare their target the same way before calling the framework.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Text;

namespace DriverDownloader
{
    public static class IOUtil
    {
        /// <summary>
        /// Success means only that the path could be parsed. The folder may not exist, so callers
        /// check dirInfo.Exists, and on failure dirInfo is null.
        /// </summary>
        public static bool GetDirectoryInfo(string dirPath, out System.IO.DirectoryInfo dirInfo, out string errMsg)
        {
            dirInfo = null;
            errMsg = "";
            if(dirPath.IsNullOrEmptyEx())
            {
                errMsg = "the path of the directory is empty";
                return false;
            }

            try
            {
                dirInfo = new System.IO.DirectoryInfo(dirPath);
                return true;
            }
            catch(System.Security.SecurityException)
            {
                errMsg = "insufficient folder access rights";
            }
            catch // ArgumentException、PathTooLongException
            {
                errMsg = "failed to read folder information";
            }

            return false;
        }

        /// <summary>
        /// As with GetDirectoryInfo, a true result says nothing about whether the file exists; a
        /// null or whitespace-only path fails before any constructor runs.
        /// </summary>
        public static bool GetFileInfo(string filePath, out System.IO.FileInfo fileInfo, out string errMsg)
        {
            fileInfo = null;
            errMsg = "";
            if(filePath.IsNullOrEmptyEx())
            {
                errMsg = "the path of the file is empty";
                return false;
            }

            try
            {
                fileInfo = new System.IO.FileInfo(filePath);
                return true;
            }
            catch(System.Security.SecurityException)
            {
                errMsg = "insufficient file access rights";
            }
            catch(System.UnauthorizedAccessException)
            {
                errMsg = "file access denied";
            }
            catch // ArgumentException、PathTooLongException
            {
                errMsg = "failed to read file information";
            }

            return false;
        }

        /// <summary>
        /// 删除文件夹目录及子文件
        /// </summary>
        public static bool DeleteDirectory(string dirPath, out string errMsg)
        {
            errMsg = "";
            // A folder that is already absent counts as deleted, with errMsg left empty.
            if(!Directory.Exists(dirPath))
            {
                return true;
            }
            
            try
            {
                // true makes the delete recursive, so a folder holding files is removed instead of
                // throwing IOException for not being empty.
                Directory.Delete(dirPath, true);
                return true;
            }
            catch(IOException)
            {
                errMsg = "folder is occupied";
            }
            catch(UnauthorizedAccessException)
            {
                errMsg = "insufficient folder access rights";
            }
            catch // ArgumentException、PathTooLongException
            {
                errMsg = "folder deletion failed";
            }

            return false;
        }

        public static bool DeleteFile(string filePath, out string errMsg)
        {
            errMsg = "";
            // File.Exists also returns false for a null or invalid path, so those inputs return
            // true here as if already deleted.
            if(!File.Exists(filePath))
            {
                return true;
            }

            try
            {
                File.Delete(filePath);
                return true;
            }
            catch(IOException)
            {
                errMsg = "file is occupied";
            }
            catch(UnauthorizedAccessException)
            {
                errMsg = "insufficient file access rights";
            }
            catch // ArgumentException、PathTooLongException
            {
                errMsg = "file deletion failed";
            }

            return false;
        }

        /// <summary>
        /// 不存在时创建文件夹，已存在不重新创建
        /// </summary>
        public static bool CreateDirectory(string dirPath, out string errMsg)
        {
            return CreateDirectory(dirPath, out errMsg, false, false);
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="createNew">是否创建一个新的文件夹</param>
        public static bool CreateDirectory(string dirPath, out string errMsg, bool createNew)
        {
            return CreateDirectory(dirPath, out errMsg, createNew, false);
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="createNew">是否创建一个新的文件夹</param>
        /// <param name="useSpecialDS">是否使用特殊的访问控制创建文件夹：管理员完全控制，普通用户只能读取和执行</param>
        public static bool CreateDirectory(string dirPath, out string errMsg, bool createNew, bool useSpecialDS)
        {
            // Any path that GetDirectoryInfo rejects fails here with its message, before anything
            // on disk changes.
            if(!GetDirectoryInfo(dirPath, out DirectoryInfo dirInfo, out errMsg))
            {
                return false;
            }

            // An existing folder is kept unchanged unless createNew is set, in which case it is
            // deleted with all its contents and made again. A kept folder keeps its current access
            // rules even when useSpecialDS is true.
            if(dirInfo.Exists)
            {
                if(!createNew)
                {
                    return true;
                }

                // If the old folder cannot be deleted, for example because a file in it is open,
                // the method stops with the delete message and creates nothing.
                if(!DeleteDirectory(dirInfo.FullName, out errMsg))
                {
                    return false;
                }
            }

            if(useSpecialDS)
            {
                // Both branches end in a create call that also makes any missing parent folders.
                return CreateDirectorySpecial(dirInfo, out errMsg);
            }

            return CreateDirectory(dirInfo, out errMsg);
        }

        /// <summary>
        /// 不存在时创建新的文件，已存在不重新创建，方便添加内容到文件中
        /// </summary>
        public static bool CreatFile(string filePath, out string errMsg)
        {
            return CreatFile(filePath, out errMsg, false, false);
        }

        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="createNew">是否创建一个新的文件</param>
        public static bool CreatFile(string filePath, out string errMsg, bool createNew)
        {
            return CreatFile(filePath, out errMsg, createNew, false);
        }

        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="createNew">是否创建一个新的文件</param>
        public static bool CreatFile(string filePath, out string errMsg, bool createNew, bool useSpecialDS)
        {
            if(!GetFileInfo(filePath, out FileInfo fileInfo, out errMsg))
            {
                return false;
            }

            // With createNew false an existing file is left as it is, contents included; with true
            // it is deleted and replaced by an empty one.
            if(fileInfo.Exists)
            {
                if(!createNew)
                {
                    return true;
                }

                // A file that is open elsewhere makes the delete fail with file is occupied, and
                // the method returns before touching the folder.
                if(!DeleteFile(fileInfo.FullName, out errMsg))
                {
                    return false;
                }
            }

            // The parent folder is made only if it is missing, and useSpecialDS affects only a
            // folder created here, never the file itself.
            if(!CreateDirectory(fileInfo.Directory.FullName, out errMsg, false, useSpecialDS))
            {
                return false;
            }

            try
            {
                // Create returns an open stream; closing it at once releases the handle, so later
                // opens of the same path do not collide with it.
                fileInfo.Create()?.Close();
                return true; //  发生权限错误可能仍会创建新文件
            }
            catch // DirectoryNotFoundException、PathTooLongException、ArgumentException
            {
                errMsg = "file creation failed";
            }

            return false;
        }

        /// <summary>
        /// 创建新文件，文件不关闭时，其他程序不能访问该文件的内容
        /// </summary>
        public static bool CreatNewFile(string filePath, byte[] fileData, out string errMsg)
        {
            // createNew true means any earlier file is replaced, so a null or empty fileData
            // leaves an empty file behind.
            if(!CreatFile(filePath, out errMsg, true, false))
            {
                return false;
            }

            if(fileData == null || fileData.Length == 0)
            {
                return true;
            }

            // Truncate requires the file to exist, which the CreatFile call above has just made
            // sure of.
            using(FileStream writer = new FileStream(filePath, FileMode.Truncate, FileAccess.Write))
            {
                try
                {
                    // The write happens inside using, so the stream is closed on the success
                    // return and on each error path.
                    writer.Write(fileData, 0, fileData.Length);
                    return true;
                }
                catch(ObjectDisposedException)
                {
                    errMsg = "stream closed";
                }
                catch(NotSupportedException)
                {
                    errMsg = "the current stream instance does not support writing";
                }
                catch(IOException)
                {
                    errMsg = "new file writing exception";
                }
                catch
                {
                    errMsg = "new file write failed";
                }

                return false;
            }
        }

        /// <summary>
        /// 读取文件所有文本内容，返回时文件关闭
        /// </summary>
        public static bool ReadContent(string filePath, out string content, out string errMsg)
        {
            content = "";
            if(!GetFileInfo(filePath, out FileInfo fileInfo, out errMsg))
            {
                return false;
            }

            // content stays an empty string on every failure, so an empty result can be told apart
            // from an empty file only by the return value.
            if(!fileInfo.Exists)
            {
                errMsg = "the file to be read does not exist";
                return false;
            }

            // Content is decoded as UTF-8. Opening the file is inside the try, as a locked file
            // fails there.
            try
            {
                using(StreamReader reader = new StreamReader(fileInfo.FullName, Encoding.UTF8))
                {
                    // ReadToEnd loads the whole file as one string, which is why
                    // OutOfMemoryException gets its own message below.
                    content = reader.ReadToEnd();
                    return true;
                }
            }
            catch(OutOfMemoryException)
            {
                errMsg = "not enough memory to allocate buffer for returned string";
            }
            catch(IOException)
            {
                errMsg = "file content reading exception";
            }
            catch
            {
                errMsg = "file content reading failed";
            }

            return false;
        }

        /// <summary>
        /// 写入字符串内容到文件，返回时文件关闭
        /// </summary>
        public static bool WriteContent(string filePath, string content, out string errMsg, bool append)
        {
            if(!GetFileInfo(filePath, out FileInfo fileInfo, out errMsg))
            {
                return false;
            }

            // Unlike CreatFile, this refuses a missing file, so callers create it first; append
            // false replaces the whole content.
            if(!fileInfo.Exists)
            {
                errMsg = "the file to be written does not exist";
                return false;
            }

            // Opening the file is inside the try, as a locked or read-only file fails there.
            try
            {
                // StreamWriter would create an absent file, but the existence check above has
                // already refused that case.
                using(StreamWriter writer = new StreamWriter(filePath, append, Encoding.UTF8))
                {
                    writer.Write(content);
                    return true;
                }
            }
            catch(ObjectDisposedException)
            {
                errMsg = "stream released";
            }
            catch(NotSupportedException)
            {
                errMsg = "buffer full";
            }
            catch(IOException)
            {
                errMsg = "file write exception";
            }
            catch
            {
                errMsg = "file write failed";
            }

            return false;
        }

        public static bool CopyTo(string sourceFilePath, string targetFilePath, out string errMsg)
        {
            // The first cause wins: a bad source path returns before the target path is looked at.
            if(!GetFileInfo(sourceFilePath, out FileInfo sourceFileInfo, out errMsg))
            {
                return false;
            }

            if(!sourceFileInfo.Exists)
            {
                errMsg = "the source file to be copied does not exist";
                return false;
            }

            // copy 功能会自动创建文件，不需要调用其他方法
            if(!GetFileInfo(targetFilePath, out FileInfo targetFileInfo, out errMsg))
            {
                return false;
            }

            // An existing target is deleted before copying, and a missing one gets its parent
            // folder made, since File.Copy does not create folders.
            if(targetFileInfo.Exists)
            {
                if(!DeleteFile(targetFileInfo.FullName, out errMsg))
                {
                    return false;
                }
            }
            else
            {
                if(!CreateDirectory(targetFileInfo.DirectoryName, out errMsg))
                {
                    return false;
                }
            }

            try
            {
                // Overwrite true is still passed, so a target that appears between the delete and
                // the copy is replaced rather than making the copy fail.
                File.Copy(sourceFileInfo.FullName, targetFileInfo.FullName, true);
                return true;
            }
            catch(UnauthorizedAccessException)
            {
                errMsg = "insufficient access to the target file";
            }
            catch
            {
                errMsg = "file copy failed";
            }

            return false;
        }

        public static bool Compress(string sourceDirPath, string targetZipPath, out string errMsg)
        {
            if(!GetDirectoryInfo(sourceDirPath, out DirectoryInfo dirInfo, out errMsg))
            {
                return false;
            }

            // An empty source folder passes this check and yields an archive with no entries.
            if(!dirInfo.Exists)
            {
                errMsg = "the source folder to be compressed does not exist";
                return false;
            }

            if(!GetFileInfo(targetZipPath, out FileInfo fileInfo, out errMsg))
            {
                return false;
            }

            // The extension test ignores case, so logs.ZIP is accepted while logs.7z or a name
            // without an extension is refused.
            if(!fileInfo.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                errMsg = "the compression format only supports zip";
                return false;
            }

            // ZipFile.CreateFromDirectory throws when the destination file already exists, so an
            // old archive is deleted first.
            if(fileInfo.Exists)
            {
                if(!DeleteFile(fileInfo.FullName, out errMsg))
                {
                    return false;
                }
            }
            else
            {
                if(!CreateDirectory(fileInfo.DirectoryName, out errMsg))
                {
                    return false;
                }
            }

            try
            {
                // includeBaseDirectory false stores entries relative to the folder, without the
                // folder's own name as a top level, and entry names are written in UTF-8.
                ZipFile.CreateFromDirectory(dirInfo.FullName, fileInfo.FullName, CompressionLevel.Optimal,
                    false, Encoding.UTF8);
                return true;
            }
            catch(UnauthorizedAccessException)
            {
                errMsg = "insufficient access to the destination folder";
            }
            catch
            {
                errMsg = "folder compression failed";
            }

            return false;
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="createNewDir">是否创建新的目录</param>
        public static bool Uncompress(string sourceZipPath, string targetDirPath, out string errMsg,
            bool createNewDir)
        {
            if(!GetFileInfo(sourceZipPath, out FileInfo fileInfo, out errMsg))
            {
                return false;
            }

            if(!fileInfo.Exists)
            {
                errMsg = "the source file to be decompressed does not exist";
                return false;
            }

            // ZipFile reads zip alone, so a rar archive is refused before the target is touched.
            if(!fileInfo.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                errMsg = "decompression only supports zip format";
                return false;
            }

            if(!GetDirectoryInfo(targetDirPath, out DirectoryInfo dirInfo, out errMsg))
            {
                return false;
            }
            
            // 目标目录存在
            if(dirInfo.Exists && createNewDir && !DeleteDirectory(dirInfo.FullName, out errMsg))
            {
                return false;
            }

            if(!CreateDirectory(dirInfo.FullName, out errMsg))
            {
                return false;
            }

            try
            {
                // Entry names are decoded as UTF-8 when the archive does not mark their encoding
                // itself.
                ZipFile.ExtractToDirectory(fileInfo.FullName, dirInfo.FullName, Encoding.UTF8);
                return true;
            }
            catch(UnauthorizedAccessException)
            {
                errMsg = "insufficient access to the destination folder";
            }
            catch(NotSupportedException)
            {
                errMsg = "the source file compression format is illegal";
            }
            catch(IOException)
            {
                errMsg = "insufficient access to the target file";
            }
            catch
            {
                errMsg = "file decompression failed";
            }

            return false;
        }

        /// <summary>
        /// DirectoryInfo.Create does nothing for a folder that already exists and creates missing
        /// parents along the way, so this succeeds for an existing path.
        /// </summary>
        private static bool CreateDirectory(DirectoryInfo dirInfo, out string errMsg)
        {
            errMsg = "";
            try
            {
                dirInfo.Create();
                return true;
            }
            catch(IOException)
            {
                errMsg = "directory creation exception";
            }
            catch // SecurityException、UnauthorizedAccessException
            {
                errMsg = "directory creation failed";
            }

            return false;
        }

        // 创建文件夹并设置访问规则：管理员完全控制，普通用户读取和执行
        private static bool CreateDirectorySpecial(DirectoryInfo dirInfo, out string errMsg)
        {
            errMsg = "";
            DirectorySecurity ds = new DirectorySecurity();
            // Both rules are allow rules matched by group name and are inherited by the files and
            // subfolders created inside.
            ds.AddAccessRule(new FileSystemAccessRule("Administrators", FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));
            ds.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.ReadAndExecute,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None, AccessControlType.Allow));

            try
            {
                dirInfo.Create(ds);
                return true;
            }
            catch(UnauthorizedAccessException)
            {
                errMsg = "insufficient folder access rights";
            }
            catch
            {
                errMsg = "folder creation failed";
            }

            return false;
        }
    }
}
