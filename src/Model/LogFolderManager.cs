/*
 * Manages timestamped log folders under one root through static, process-wide settings. The root
 * comes from Settings.GodLogDir when the type is initialised, and a relative root is resolved
 * against the running assembly's folder. A folder counts as a log folder when its name starts with
 * the mask. Callers can count these folders, remove the oldest by creation time and create a new
 * one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Galtevik;

namespace Galtevik.Model
{
    public class LogFolderManager
    {
        private static string _rootLogFolder;
        public static string RootLogFolder
        {
            get
            {
                return _rootLogFolder;
            }
            set
            {
                _rootLogFolder = value;
                // A relative value such as logs becomes logs under the executing assembly's
                // directory; a rooted path is kept as given.
                if (!Path.IsPathRooted(_rootLogFolder))
                {
                    var galtevikLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    _rootLogFolder = Path.Combine(galtevikLocation, _rootLogFolder);
                }
            }
        }

        public static string LogFolderMask { get; set; }
        public static int MaxNumLogFolders { get; set; }

        static LogFolderManager()
        {
            RootLogFolder = Settings.GodLogDir;
            LogFolderMask = "log_";
            MaxNumLogFolders = 3;
        }

        public static int NumLogFolders
        {
            get
            {
                try
                {
                    var dirInfo = new DirectoryInfo(RootLogFolder);
                    return dirInfo.EnumerateDirectories(LogFolderMask + "*").Count();
                }
                catch (Exception)
                {
                    // Any failure, such as a missing root folder, is reported as zero folders.
                    return 0;
                }
            }
        }

        public static bool DeleteOldestLogFolder()
        {
            var dirInfo = new DirectoryInfo(RootLogFolder);
            // Sorted oldest first by creation time. Errors while listing, such as a missing root,
            // are not caught here and reach the caller.
            var enumerator = dirInfo.EnumerateDirectories(LogFolderMask + "*").OrderBy(d => d.CreationTime).ToList();
            foreach (var fInfo in enumerator)
            {
                try
                {
                    // Deletes recursively. If a folder cannot be deleted, the next oldest is
                    // tried, and the method stops after the first success.
                    fInfo.Delete(true);
                    return true;
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        public static string CreateNewLogFolder()
        {
            try
            {
                // Directory.CreateDirectory also creates missing parent folders and does not fail
                // if the folder already exists; any error returns null.
                var dir = Path.Combine(RootLogFolder, LogFolderMask + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"));
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
