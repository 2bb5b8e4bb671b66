/*
 * A command-line example that builds a Linux ISO from a repository stored as folders, by handing
 * LinuxIsoCreator.CreateLinuxISO a FolderRepository and a FolderController. The controller has
 * three steps. CreateSearch returns a search with no criteria. SearchRepositoryForBundles reads
 * the SystemType criterion from that search and keeps the files of the matching subfolder.
 * ExportDeploymentPackForRepository copies those files into one export folder and records progress
 * and errors in a CopyDownloadManager. Main picks one of the two CreateLinuxISO overloads from the
 * argument count, and its exit code is 0 only when the ISO was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Interfaces.Applications;
using Interfaces.Applications.Objects;
using Utilities.PDK;

namespace LinuxIsoCreation.Example
{
    /// <summary>
    /// A repository that is a folder: each subfolder is named after a system type and holds that type's bundle files
    /// </summary>
    public class FolderRepository : IRepository
    {
        public string Name { get; set; }
        /// <summary>
        /// The root folder of the repository. SearchRepositoryForBundles reads it after casting the
        /// repository, so any other IRepository passed to this controller throws
        /// InvalidCastException.
        /// </summary>
        public string strPath;
    }

    public class FolderBundle : IBundle
    {
        /// <summary>
        /// The name of the subfolder the file was found in, not a path.
        /// </summary>
        public string strSystemType;
        public string strFile;
    }

    public class ControllerStatus : IStatus
    {
        public eStatus Status { get; set; }
    }

    public class FolderSearch : ISearch
    {
        public Dictionary<eSearchCriteria, string> Criteria { get; set; }
    }

    public class CopyDownloadManager : IDownloadManager
    {
        /// <summary>
        /// Counts only the copies that succeeded, so it stays below TotalDownloads when any copy
        /// fails.
        /// </summary>
        public int CurrentDownloads { get; set; }
        public int TotalDownloads { get; set; }
        public string strLastError;

        /// <summary>
        /// Gets the error of the last copy that failed
        /// </summary>
        public string GetLastErrorMessage()
        {
            return strLastError;
        }
    }

    public class FolderController : IController
    {
        /// <summary>
        /// Creates an empty search
        /// </summary>
        public IStatus CreateSearch(ref ISearch search)
        {
            // Criteria is left null here, and SearchRepositoryForBundles indexes it, so the caller
            // must set the SystemType key before searching.
            search = new FolderSearch();
            return new ControllerStatus { Status = eStatus.Success };
        }

        /// <summary>
        /// Finds the bundles of the repository whose system type is the search's SystemType criterion
        /// </summary>
        public IStatus SearchRepositoryForBundles(ISearch search, IRepository repository, ref List<IBundle> lstBundles)
        {
            // A missing root folder fails the search before the bundle list is replaced, so
            // lstBundles keeps whatever it held.
            string strRepositoryPath = ((FolderRepository)repository).strPath;
            if (Directory.Exists(strRepositoryPath) == false)
            {
                return new ControllerStatus { Status = eStatus.Failure };
            }
            lstBundles = new List<IBundle>();
            foreach (string strTypeDirectory in Directory.GetDirectories(strRepositoryPath))
            {
                foreach (string strFile in Directory.GetFiles(strTypeDirectory))
                {
                    // With root/EnterpriseLinux/a.bin, strSystemType is "EnterpriseLinux". Only
                    // the subfolders directly under the root are scanned, and files in deeper
                    // folders are skipped.
                    FolderBundle bundle = new FolderBundle { strSystemType = Path.GetFileName(strTypeDirectory), strFile = strFile };
                    // The comparison is exact and case-sensitive. A search without the SystemType
                    // key throws KeyNotFoundException here.
                    if (bundle.strSystemType == search.Criteria[eSearchCriteria.SystemType])
                    {
                        lstBundles.Add(bundle);
                    }
                }
            }
            return new ControllerStatus { Status = eStatus.Success };
        }

        /// <summary>
        /// Copies the bundles into the export folder
        /// </summary>
        public IStatus ExportDeploymentPackForRepository(string strExportDirectory, List<IBundle> lstBundles, ref IDownloadManager downloadManager, string strLogFile)
        {
            CopyDownloadManager copyManager = new CopyDownloadManager { TotalDownloads = lstBundles.Count };
            downloadManager = copyManager;
            Directory.CreateDirectory(strExportDirectory);
            foreach (FolderBundle bundle in lstBundles)
            {
                try
                {
                    // Bundles are flattened into one folder by file name, and overwrite is on, so
                    // two bundles with the same name leave only the one copied last.
                    File.Copy(bundle.strFile, Path.Combine(strExportDirectory, Path.GetFileName(bundle.strFile)), true);
                    copyManager.CurrentDownloads++;
                }
                catch (Exception ex)
                {
                    // Only the most recent failure message is kept. The loop goes on with the
                    // remaining bundles.
                    copyManager.strLastError = ex.Message;
                }
            }
            // Success is returned even when copies failed, so callers must compare
            // CurrentDownloads with TotalDownloads or read GetLastErrorMessage.
            return new ControllerStatus { Status = eStatus.Success };
        }
    }

    public static class Program
    {
        /// <summary>
        /// Creates linuxIso.iso in the target folder from the bundles of a folder repository
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example <repository folder> <target folder> [custom script] [REPLACE|ADD]");
                return 1;
            }
            FolderRepository repository = new FolderRepository { strPath = args[0] };
            string strError = null;
            bool blnCreated;
            if (args.Length > 2)
            {
                // The mode name is parsed case-insensitively, so "add" works. It defaults to
                // REPLACE when only a script is given, and an unknown name makes Enum.Parse throw.
                PDKUtilities.enumCustomScript enumCustomScript = args.Length > 3 ? Enum.Parse<PDKUtilities.enumCustomScript>(args[3], true) : PDKUtilities.enumCustomScript.REPLACE;
                blnCreated = LinuxIsoCreator.CreateLinuxISO(args[2], enumCustomScript, args[1], repository, new FolderController(), ref strError);
            }
            else
            {
                // Without a custom script the overload that takes no script arguments is used.
                blnCreated = LinuxIsoCreator.CreateLinuxISO(args[1], repository, new FolderController(), ref strError);
            }
            Console.WriteLine("Created: " + blnCreated);
            // The printed path assumes the creator names the image linuxIso.iso in the target
            // folder. It is printed whether or not creation succeeded.
            Console.WriteLine("Image: " + Path.GetFullPath(Path.Combine(args[1], "linuxIso.iso")));
            Console.WriteLine("Error: " + strError);
            return blnCreated ? 0 : 1;
        }
    }
}
