using System;
using System.IO;
using ProcessThreads;

namespace Utilities
{
    public class TemporaryDirectory : IDisposable
    {
        public String TempDirectoryString { get; private set; }

        /// <summary>
        /// Creates a new empty directory under the system's temporary folder
        /// </summary>
        public TemporaryDirectory()
        {
            TempDirectoryString = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(TempDirectoryString);
        }

        /// <summary>
        /// Deletes the directory with everything it holds
        /// </summary>
        public void Dispose()
        {
            if (System.IO.Directory.Exists(TempDirectoryString))
            {
                System.IO.Directory.Delete(TempDirectoryString, true);
            }
        }
    }

    public static class CabUtilities
    {
        /// <summary>
        /// Extracts every file of a cab file, with its folders, into a directory
        /// </summary>
        /// <param name="strCabFile">The path to the cab file</param>
        /// <param name="strDestination">The directory the files are extracted into</param>
        public static void ExtractCab(string strCabFile, string strDestination)
        {
            string strOutput = "";
            string strError = "";
            int intExitCode = 1;
            new ProcessRunner().RunProcess("cabextract", "-q -d \"" + strDestination + "\" \"" + strCabFile + "\"", 0, out strOutput, out strError, out intExitCode);
        }
    }

    public static class FileIOOperations
    {
        /// <summary>
        /// Copies a directory with all its files and subdirectories
        /// </summary>
        /// <param name="strSource">The directory to copy</param>
        /// <param name="strDestination">The directory the copy is made in</param>
        public static void CopyDirectory(string strSource, string strDestination)
        {
            ConstructNestedFoldersIfNeeded(strDestination);
            foreach (string strFile in System.IO.Directory.GetFiles(strSource))
            {
                File.Copy(strFile, Path.Combine(strDestination, Path.GetFileName(strFile)), true);
            }
            foreach (string strDirectory in System.IO.Directory.GetDirectories(strSource))
            {
                CopyDirectory(strDirectory, Path.Combine(strDestination, Path.GetFileName(strDirectory)));
            }
        }

        /// <summary>
        /// Creates a directory and any of its parents that are missing
        /// </summary>
        /// <param name="strPath">The directory to create</param>
        public static void ConstructNestedFoldersIfNeeded(string strPath)
        {
            System.IO.Directory.CreateDirectory(strPath);
        }
    }
}
