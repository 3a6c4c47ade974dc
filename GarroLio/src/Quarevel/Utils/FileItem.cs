/*
 * A file path wrapper whose display text is just the file name, taken from FileUtils.GetFileOnly.
 * ApplicationItem adds an application name and a version, and displays the application name
 * instead.
 */
using System;

namespace Quarevel.Utils
{
    public class FileItem
    {
        /// <summary>
        /// Protected so subclasses can read or replace the path directly.
        /// </summary>
        protected string fileName;

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        public FileItem(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Example: "C:\a\b.tif" shows as "b.tif"; a null or empty path gives null.
        /// </summary>
        public override string ToString()
        {
            return FileUtils.GetFileOnly(fileName);
        }
    }

    public class ApplicationItem : FileItem
    {
        private string appName;
        private string version;
        public string ApplicationName
        {
            get
            {
                return appName;
            }
        }
        public string Version
        {
            get
            {
                return version;
            }
        }
        public ApplicationItem(string fileName, string appName, string version) : base(fileName)
        {
            this.appName = appName;
            this.version = version;
        }
        public ApplicationItem(string fileName, string appName)
            : this(fileName, appName, "0.0.0.0")
        {
            this.appName = appName;
        }
        /// <summary>
        /// The display uses the application name and not the file name.
        /// </summary>
        public override string ToString()
        {
            return ApplicationName;
        }
    }
}
