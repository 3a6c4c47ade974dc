/*
 * Static helpers for file paths and temporary files. The path helpers split a path string into
 * directory, name and extension, and build on each other: GetFileExtension feeds IsImageExtension,
 * which decides whether the image-specific variants strip or keep an extension. The cleanup
 * methods delete temporary files or folders, swallow or trace failures, and update the
 * temporary-file list held by RegistryAccess. Most splitters use Path.DirectorySeparatorChar,
 * while GetFileExtension and GetImmediateFolderName search for a literal backslash.
 */
using GarroLio;
using System;
using System.IO;

namespace Quarevel.Utils
{
    public class FileUtils
    {
        #region GetFileOnly
        /// <summary>
        /// Returns the text after the last separator, or the whole string when there is none.
        /// Example: "C:\a\b.tif" gives "b.tif", and "C:\a\" gives an empty string. Null or empty
        /// input gives null.
        /// </summary>
        public static string GetFileOnly(string filePath, string separator)
        {
            string fileName = null;
            if (filePath != null && filePath.Length > 0)
            {
                int i = filePath.LastIndexOf(separator);

                if (i >= 0)
                    fileName = filePath.Substring(i + 1);
                else fileName = filePath;
            }

            return fileName;
        }
        public static string GetFileOnly(string filePath)
        {
            return GetFileOnly(filePath, Path.DirectorySeparatorChar.ToString());
        }
        #endregion

        #region GetFilePath
        /// <param name="filePath">The file path</param>
        /// <param name="addTrailingSlash">If TRUE the return file path is always 
        /// terminated with a slash irrespective of whether there was one in the 
        /// input file path.</param>
        public static string GetFilePath(string filePath, bool addTrailingSlash)
        {
            // Returns null for null or empty input.
            string path = null;
            char separator = Path.DirectorySeparatorChar;
            if (filePath != null && filePath.Length > 0)
            {
                int i = filePath.LastIndexOf(separator);

                // Example: "C:\a\b.tif" gives "C:\a" without a trailing slash and "C:\a\" with
                // one.
                if (i >= 0)
                    path = filePath.Substring(0, addTrailingSlash ? i + 1 : i);
                else
                {
                    // If we're not adding a trailing slash, and/or if this thing ends with a slash
                    // already, we should just return the filePath value from the start, otherwise we
                    // should consider the case where this seems to be a directory name already and
                    // we're asked to make sure it has a trailing slash.
                    path = String.Format("{0}{1}",
                            filePath,
                            ((addTrailingSlash && (filePath[filePath.Length - 1] != separator)) ? separator.ToString() : String.Empty));
                }
            }

            return path;
        }

        public static string GetFilePath(string filePath)
        {
            return GetFilePath(filePath, false);
        }
        #endregion

        #region GetImmediateFolderName
        /// <summary>
        /// returns the immediate containing folders name
        /// </summary>
        public static string GetImmediateFolderName(string filePath)
        {
            // Example: "C:\a\b\c.tif" gives parent "C:\a\b" and then "b". "C:\c.tif" gives "C:",
            // and a bare name gives itself.
            string fldName = null;
            if (filePath != null && filePath.Length > 0)
            {
                // jump to parent directory
                string path = GetFilePath(filePath);
                // Strips a trailing backslash so the search below finds the separator before the
                // last folder.
                if (path.EndsWith("\\"))
                    path = path.Substring(0, path.Length - 1);

                // file folder
                int i = path.LastIndexOf("\\");
                if (i >= 0)
                    fldName = path.Substring(i + 1);
                else fldName = path;
            }

            return fldName;
        }
        #endregion

        #region GetFileWithoutExt
        public static string GetFileWithoutExt(string filePath, bool keepPath)
        {
            // Null and one-character inputs both give null.
            if (filePath == null)
                return null;
            if (filePath.Length <= 1)
                return null;

            string fileName = keepPath ? filePath : GetFileOnly(filePath);
            // A dot at index 0 is not an extension, so ".hdr" stays whole. Otherwise only the last
            // extension is cut: "b.tar.gz" gives "b.tar".
            string res =
                (fileName.LastIndexOf(".") > 0 ? fileName.Substring(0, fileName.LastIndexOf(".")) : fileName);
            return res;
        }
        public static string GetFileWithoutExt(string filePath) { return GetFileWithoutExt(filePath, false); }

        #endregion

        #region GetFileWithoutImageExt
        /// <summary>
        /// only removes the extension if it is an image extension, else same as original
        /// </summary>
        public static string GetFileWithoutImageExt(string filePath, bool keepPath)
        {
            // The extension decides the path: an image extension is stripped, anything else keeps
            // the name whole, trimmed to the file name unless keepPath is set.
            if (IsImageExtension(GetFileExtension(filePath)))
                return GetFileWithoutExt(filePath, keepPath);
            else if (keepPath == false)
                return GetFileOnly(filePath);
            else return filePath;
        }
        public static string GetFileWithoutImageExt(string filePath) { return GetFileWithoutImageExt(filePath, false); }
        #endregion

        #region GetFileExtension
        public static string GetFileExtension(string filePath)
        {
            string ext = string.Empty;
            // A dot counts only past index 0 and after the last backslash. So "C:\a.b\c" has no
            // extension, and "C:\a\b.TIF" gives "TIF" without the dot and with its case kept. Null
            // gives an empty string.
            if (filePath != null && filePath.LastIndexOf(".") > 0 && filePath.LastIndexOf(".") > filePath.LastIndexOf("\\"))
                ext = filePath.Substring(filePath.LastIndexOf(".") + 1);

            return ext;
        }
        #endregion

        #region GetImageExtension
        /// <summary>
        /// Returns the extension only when IsImageExtension accepts it, otherwise an empty string.
        /// </summary>
        public static string GetImageExtension(string filePath)
        {
            string ext = GetFileExtension(filePath);
            if (IsImageExtension(ext))
                return ext;
            else return string.Empty;

        }
        #endregion

        #region AddSuffixToFile
        public static string AddSuffixToFile(string fileName, string suffix)
        {
            // Example: "C:\a\b.tif" with "_x" gives "C:\a\b_x.tif". A name with no extension just
            // gets the suffix at the end.
            string ext = GetFileExtension(fileName);
            if (ext.Length > 0)
            {
                string res = String.Format("{0}{1}.{2}",
                    GetFileWithoutExt(fileName, true),
                    suffix,
                    ext);
                return res;
            }
            else
            {
                return String.Format("{0}{1}",
                    fileName,
                    suffix);
            }
        }

        /// <summary>
        /// Same as AddSuffixToFile, but only image extensions are split off. Any other extension
        /// stays in front of the suffix, as in "name.ext_x".
        /// </summary>
        public static string AddSuffixToImage(string fileName, string suffix)
        {
            string ext = GetImageExtension(fileName);
            if (ext.Length > 0)
            {
                return string.Format(
                    "{0}{1}.{2}",
                    GetFileWithoutImageExt(fileName, true),
                    suffix,
                    ext);

            }
            return String.Format(
                    "{0}{1}",
                    fileName,
                    suffix
                    );
        }
        #endregion

        #region DirectoryIsEmpty
        /// <summary>
        /// Counts both files and subfolders. DirectoryInfo throws DirectoryNotFoundException when
        /// dirPath does not exist.
        /// </summary>
        public static bool DirectoryIsEmpty(string dirPath)
        {
            DirectoryInfo info = new DirectoryInfo(dirPath);
            return (info.GetFiles().Length == 0 && info.GetDirectories().Length == 0);

        }
        #endregion

        #region IsImageExtension
        /// <summary>
        /// Expects an extension without its dot, and ext must not be null. It is lowercased and
        /// then looked up in the flat list, then in each per-type list.
        /// </summary>
        public static bool IsImageExtension(string ext)
        {
            ext = ext.ToLower();

            if (Array.IndexOf(QuarevelConstants.AllImagesExtensions, ext) >= 0)
            {
                return true;
            }

            foreach (string[] formatFamily in QuarevelConstants.AllImagesExtensionsByType)
            {
                if (Array.IndexOf(formatFamily, ext) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region IsImageFile
        /// <summary>
        /// Path.GetExtension returns the extension with its leading dot, which Substring(1) drops
        /// before the lookup. An unset name or a name with no extension gives false.
        /// </summary>
        public static bool IsImageFile(string fileName)
        {
            if (!MiscUtils.StringIsSet(fileName))
            {
                return false;
            }
            string ext = System.IO.Path.GetExtension(fileName);

            if (!MiscUtils.StringIsSet(ext))
            {
                return false;
            }
            return IsImageExtension(System.IO.Path.GetExtension(fileName).Substring(1).ToLower());

        }
        #endregion

        #region SafeDeleteFile
        /// <summary>
        /// Does nothing when the file is missing, and any failure to delete is ignored.
        /// </summary>
        public static void DeleteFile(string file)
        {
            if (File.Exists(file))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        #region CleanImportTempFolder
        /// <summary>
        /// For each file, checks its containing folder. The folder is deleted with all its contents
        /// only if its name has the import prefix and the exact expected length and it still
        /// exists.
        /// </summary>
        public static void CleanImportTempFolder(string[] files)
        {
            if (files == null)
                return;
            foreach (string file in files)
            {
                string dirName = Path.GetDirectoryName(file);
                string tempFolder = Path.GetFileName(dirName);
                string tempFolderParent = Path.GetDirectoryName(dirName);
                DirectoryInfo tempDir = new DirectoryInfo(Path.GetTempPath());
                string tempDirPath = tempDir.FullName;

                if (tempFolder.StartsWith(QuarevelConstants.ImportTempFolderPrefix)
                    && tempFolder.Length == QuarevelConstants.ImportTempFolderLength
                    && Directory.Exists(dirName))
                {
                    try
                    {
                        // If the delete throws, the RegistryAccess entry is left in place because
                        // the removal below is skipped.
                        Directory.Delete(dirName, true);
                        RegistryAccess.RemoveTemporaryFile(dirName);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        #endregion

        #region SameDirectories
        /// <summary>
        /// Provides a case-insensitive string comparison of two directories
        /// which ignores a trailing separator, i.e. "dir1\" and "dir1" match.
        /// Doesn't handle too well the various roots that a windows file
        /// system path might have, so don't test it against such things.
        /// </summary>
        public static bool SameDirectories(string dir1, string dir2)
        {

            // Both sides get a trailing separator before a lowercase compare. Example: "C:\Temp"
            // and "c:\temp\" both become "c:\temp\" and match. A null argument throws.
            if (!dir1.EndsWith(Path.DirectorySeparatorChar.ToString()))
                dir1 += Path.DirectorySeparatorChar;

            if (!dir2.EndsWith(Path.DirectorySeparatorChar.ToString()))
                dir2 += Path.DirectorySeparatorChar;

            return dir1.ToLower() == dir2.ToLower();
        }
        #endregion

        #region CleanTempFile
        public static bool CleanTempFile(string tempFileName)
        {
            return CleanTempFile(tempFileName, false);
        }
        /// <summary>
        /// Deletes a file or a whole directory, but only when its parent is
        /// RegistryAccess.TemporaryDirectory, unless force is set. Returns false when the location
        /// is refused or an exception is traced. It returns true when the delete ran or when
        /// nothing existed at that path.
        /// </summary>
        public static bool CleanTempFile(string tempFileName, bool force)
        {
            try
            {
                string tempDir = RegistryAccess.TemporaryDirectory;
                // With the trailing slash kept, "C:\Temp\x.tif" gives "C:\Temp\", ready for
                // SameDirectories.
                string fileDir = GetFilePath(tempFileName, true);
                if (SameDirectories(tempDir, fileDir) || force)
                {
                    if (File.Exists(tempFileName))
                    {
                        File.Delete(tempFileName);
                        MiscUtils.TraceMsg("CleanTempFile deleted file '{0}'", tempFileName);
                    }
                    else if (Directory.Exists(tempFileName))
                    {
                        Directory.Delete(tempFileName, true);
                        MiscUtils.TraceMsg("CleanTempFile deleted directory '{0}'", tempFileName);
                    }
                }
                else
                {
                    MiscUtils.TraceMsg("CleanTempFile DIDN'T delete file '{0}'", tempFileName);
                    return false;
                }
            }
            catch (Exception e)
            {
                MiscUtils.TraceMsg("Got exception trying to delete file '{0}':\n{1}",
                                   tempFileName, e);
                return false;
            }
            return true;
        }
        #endregion

        #region CleanTempFiles
        public static bool CleanTempFiles()
        {
            return CleanTempFiles(null);
        }
        public static bool CleanTempFiles(string[] filesToClean)
        {
            return CleanTempFiles(filesToClean, false);
        }
        /// <summary>
        /// With no list given, uses the files recorded in RegistryAccess, and returns false if
        /// there are none either.
        /// </summary>
        public static bool CleanTempFiles(string[] filesToClean, bool force)
        {
            // Get them from the RegistryAccess manager.
            if (filesToClean == null || filesToClean.Length == 0)
            {
                filesToClean = RegistryAccess.TemporaryFiles;
            }

            if (filesToClean == null || filesToClean.Length == 0)
            {
                return false;
            }

            // Keep cleaning the remaining files even if one of them fails.
            bool retVal = true;
            foreach (string tempFile in filesToClean)
            {
                // The call comes before && so a false retVal cannot short-circuit and skip later
                // files. The result is true only if every file succeeded.
                retVal = CleanTempFile(tempFile, force) && retVal;
            }

            // Every listed path is dropped from the record, including ones whose delete failed.
            RegistryAccess.RemoveTemporaryFiles(filesToClean);
            return retVal;
        }
        #endregion

    }
}
