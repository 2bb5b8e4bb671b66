using System;
using System.Collections.Generic;
using System.IO;
using ProcessThreads;
using Utilities;
using Utilities.PDK;

namespace LinuxIsoCreation
{
    public static class LinuxIsoCreator
    {
        public static PluginPayload.IPayload ISOPayload { get; set; }
        public static String DefaultBaseISODirPath { get; private set; }
        public static String DefaultBundleScriptPath { get; private set; }
        static LinuxIsoCreator()
        {
            ISOPayload = new PluginPayload.Payload("DTK");
            DirectoryInfo dllDir = new DirectoryInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // With the assembly in C:\app, for example, this becomes C:\app\isocreation\isolinux.
            DefaultBaseISODirPath = dllDir.Parent.FullName + System.IO.Path.DirectorySeparatorChar + "isocreation" + System.IO.Path.DirectorySeparatorChar + "isolinux";
            DefaultBundleScriptPath = DefaultBaseISODirPath + System.IO.Path.DirectorySeparatorChar + "drm_files" + System.IO.Path.DirectorySeparatorChar + "apply_bundles.sh";
        }

        /// <summary>
        /// Method used to create a Linux Redundancy ISO from the Repository passed into the method
        /// </summary>
        /// <param name="strTarget">The location on the disk to store the ISO</param>
        /// <param name="repository">The repository from which bundles will be pulled</param>
        /// <param name="controller">The Controller that was used to create the repostiory and will be used to pull catalog</param>
        /// <returns>Returns a boolean to reflect whether or not the ISO was successfully created</returns>
        public static bool CreateLinuxISO(string strTarget, Interfaces.Applications.Objects.IRepository repository, Interfaces.Applications.IController controller,ref string strError)
        {
           // The image is built with the stock apply_bundles.sh left unchanged.
           return CreateLinuxISO(null, PDKUtilities.enumCustomScript.NONE, strTarget, repository, controller, ref strError);
        }


        public static bool CreateLinuxISO(string strCustomBundleScript, PDKUtilities.enumCustomScript enumCustomBundleScript, string strTarget, Interfaces.Applications.Objects.IRepository repository, Interfaces.Applications.IController controller, ref string strError)
        {
            bool blnCreated = false;

            // These paths use forward slashes and are relative to the image root. genisoimage
            // resolves them against the source directory ".".
            String biosBootFile = "isolinux" + Path.AltDirectorySeparatorChar + "isolinux.bin";
            String bootCatalogFile = "isolinux" + Path.AltDirectorySeparatorChar + "boot.catalog";
            
            if ( strTarget == null) {
                strTarget = string.Empty;
            }

            // Everything, including the extracted payload, lives in this temporary directory. The
            // image must be written before the using block ends and disposes it.
            using (TemporaryDirectory tempDirectory = new TemporaryDirectory()) {
                String strDirectoryBase = tempDirectory.TempDirectoryString;
                 
                // A null return means the payload file is missing or failed verification.
                String strISOFileStructure = CreateBaseFileStructureFromCab(ISOPayload.GetLatestLocalPayloadFile(), strDirectoryBase);
                if ( string.IsNullOrEmpty(strISOFileStructure))
                {
                    strError = "Could not create base directory structure for ISO creation.  Please make sure that the plugin is present and properly signed by Example Vendor.";
                    blnCreated = false;
                    return blnCreated;
                }

                DirectoryInfo directoryISOFileStructure = new DirectoryInfo(strISOFileStructure);
                if (directoryISOFileStructure.Exists == false)
                {
                    strError = "Could not create base directory structure for ISO creation.  Please make sure that the plugin is present and properly signed by Example Vendor.";
                    blnCreated = false;
                    return blnCreated;
                }

                Interfaces.Applications.Objects.IDownloadManager iDownloadManager = null;
                // The repository is renamed before export, and the export target folder uses the
                // same name, "repository".
                repository.Name = "repository";


                string strExportDirectory = strISOFileStructure + System.IO.Path.DirectorySeparatorChar + "drm_files" + Path.DirectorySeparatorChar + "repository";

                //replace the stock bundle script for user feature. A script that was asked for but
                //could not be inserted fails the creation, with the reason in strError.
                if (false == ReplaceOrAppendCustomBundleScript(strISOFileStructure, strCustomBundleScript, enumCustomBundleScript, ref strError) && false == string.IsNullOrEmpty(strCustomBundleScript) && false == enumCustomBundleScript.Equals(PDKUtilities.enumCustomScript.NONE))
                {
                    blnCreated = false;
                    return blnCreated;
                }

                List<Interfaces.Applications.Objects.IBundle> lstBundles = null;
                Interfaces.Applications.Objects.ISearch lSearch = null;

                Interfaces.Applications.Objects.IStatus lStatus = controller.CreateSearch(ref lSearch);
                if (lStatus.Status == Interfaces.Applications.Objects.eStatus.Success)
                {

                    Dictionary<Interfaces.Applications.Objects.eSearchCriteria, string> criteriaDict = new Dictionary<Interfaces.Applications.Objects.eSearchCriteria, string>();
                    // Only bundles for the EnterpriseLinux system type are exported.
                    criteriaDict.Add(Interfaces.Applications.Objects.eSearchCriteria.SystemType, PDKComponents.EnterpriseLinux);
                    lSearch.Criteria = criteriaDict;

                    lStatus = controller.SearchRepositoryForBundles(lSearch, repository, ref lstBundles);
                    if (lStatus.Status == Interfaces.Applications.Objects.eStatus.Success)
                    {
                        // Bundles are exported into the ISO tree itself, so they become part of
                        // the image. The log path is a path on the target system where the bundles
                        // are applied.
                        lStatus = controller.ExportDeploymentPackForRepository(strExportDirectory, lstBundles, ref iDownloadManager, "/bundleapplicationlogs/apply_components.log");
                        if (lStatus.Status == Interfaces.Applications.Objects.eStatus.Success)
                        {
                            // Success is assumed before waiting, so a finished download loop with
                            // no error leaves the image build enabled.
                            blnCreated = true;
                            // This busy-waits until every export download reports complete.
                            // Sleep(0) only yields the time slice, so the loop keeps a core busy
                            // for the whole download.
                            while (iDownloadManager.CurrentDownloads < iDownloadManager.TotalDownloads)
                            {
                                System.Threading.Thread.Sleep(0);
                                // strError is overwritten on every pass. On a clean finish it
                                // holds whatever the last poll returned, and any earlier message
                                // is lost.
                                strError = iDownloadManager.GetLastErrorMessage();
                                // The first non-empty error message ends the wait and marks the
                                // whole creation as failed. Downloads that are still running are
                                // not waited for.
                                if (strError != null && strError.Length > 0)
                                {
                                    blnCreated = false;
                                    break;
                                }
                            }
                        }

                    }
                }

                if (blnCreated)
                {
                    // An empty or null target writes linuxIso.iso in the caller's working directory.
                    // Otherwise the image is written as linuxIso.iso in the target folder, which is
                    // created if needed.
                    string strConvertedOutput = new DirectoryInfo("linuxIso.iso").FullName;
                    if (false == strTarget.Equals(string.Empty))
                    {
                        DirectoryInfo directoryTarget = new DirectoryInfo(strTarget);

                        strConvertedOutput = directoryTarget.FullName + System.IO.Path.DirectorySeparatorChar + "linuxIso.iso";
                    }
                    blnCreated = MakeISOAtLocation(strISOFileStructure, strConvertedOutput, biosBootFile, bootCatalogFile);
                }
            
           }
            return blnCreated;
        }

        /// <summary>
        /// Extracts the verified ISO payload cab into a directory to use as the base ISO
        /// </summary>
        /// <param name="strPayloadCabFile">The path to the ISO payload cab file</param>
        /// <param name="strDirectoryDestination">The directory the payload is extracted into</param>
        /// <returns>Returns the directory the files were extracted to, or null if the payload is missing or not verified</returns>
        private static string CreateBaseFileStructureFromCab(string strPayloadCabFile, string strDirectoryDestination)
        {
            DirectoryInfo directoryInfoDestination = new DirectoryInfo(strDirectoryDestination);

            if (System.IO.Directory.Exists(directoryInfoDestination.FullName) == false)
            {
                System.IO.Directory.CreateDirectory(directoryInfoDestination.FullName);
            }
            DirectoryInfo directoryISOPayload = new DirectoryInfo(strPayloadCabFile);
            DellSecurityManager.Secure lSecurity = new DellSecurityManager.Secure();
            // Extraction happens only when the payload file exists and its signature verifies.
            if (File.Exists(directoryISOPayload.FullName) && lSecurity.Verify(directoryISOPayload.FullName))
            {
                CabUtilities.ExtractCab(directoryISOPayload.FullName, strDirectoryDestination);
            }
            else
            {
                // Null tells the caller that nothing was extracted. The destination directory is
                // still created even in this case.
                strDirectoryDestination = null;
            }
            return strDirectoryDestination;
        }

        /// <summary>
        /// Method used to either replace or copy in the custom bundle script.  
        /// </summary>
        /// <param name="strISODir">The base ISO file structure directory location</param>
        /// <param name="strCustomBundleScript">The path the bundle script being inserted</param>
        /// <param name="enumCustomBundleScript">Flag used to determine point to replace or append the script</param>
        /// <returns>True or False depending on success</returns>
        private static bool ReplaceOrAppendCustomBundleScript(string strISODir, string strCustomBundleScript, PDKUtilities.enumCustomScript enumCustomBundleScript, ref string strError)
        {
            bool blnInserted = false;
            try
            {
                // Nothing happens and false is returned when no script, no ISO directory or NONE
                // is given. strError is left untouched in that case.
                if (false == string.IsNullOrEmpty(strCustomBundleScript) && false == string.IsNullOrEmpty(strISODir) && false == enumCustomBundleScript.Equals(PDKUtilities.enumCustomScript.NONE))
                {
                    String strScriptPath = strISODir + System.IO.Path.DirectorySeparatorChar + "drm_files";
                    string[] lstExistingScripts = Directory.GetFiles(strScriptPath, "*.sh");
                    string strFilePath = null;
                    if (lstExistingScripts != null)
                    {
                        foreach (string strFile in lstExistingScripts)
                        {
                            // The name is compared case-sensitively after trimming, so only an
                            // exact "apply_bundles.sh" is treated as the stock script.
                            if (Path.GetFileName(strFile).Trim().Equals("apply_bundles.sh"))
                            {
                                strFilePath = strFile;
                                break;
                            }
                        }
                        if (enumCustomBundleScript.Equals(PDKUtilities.enumCustomScript.REPLACE))
                        {
                            // If no stock script was found, strFilePath is null. The call then
                            // throws, and the catch reports it through strError.
                            FileAttributes attributes = File.GetAttributes(strFilePath);
                            // The read-only flag is cleared because extracted files may keep it,
                            // and File.Copy cannot overwrite a read-only target.
                            File.SetAttributes(strFilePath, attributes & (~FileAttributes.ReadOnly));
                            File.Copy(strCustomBundleScript, strFilePath, true);
                            blnInserted = true;
                        }
                        else if (enumCustomBundleScript.Equals(PDKUtilities.enumCustomScript.ADD))
                        {       

                            // ADD keeps the custom file name and silently overwrites any script of
                            // the same name in drm_files.
                            File.Copy(strCustomBundleScript, strScriptPath + System.IO.Path.DirectorySeparatorChar + Path.GetFileName(strCustomBundleScript), true);
                            blnInserted = true;
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Any IO failure is turned into a message and false instead of being allowed to
                // escape.
                strError = "Error while inserting custom bundle script, Error : " + ex.Message;
                blnInserted = false;
            }

            return blnInserted;
        }

        /// <summary>
        /// Copies an existing directory with a set of files to use as a base  ISO
        /// </summary>
        /// <param name="strBaseISODir">The .../isocreation/isolinux directory used as the base to ISO creation</param>
        /// <returns>Returns the directory used to copy files</returns>
        private static string CreateBaseIsoFileStructure(string strBaseISODir)
        {
            TemporaryDirectory tempDirectory = new TemporaryDirectory();
            String strDirectoryBase = tempDirectory.TempDirectoryString;
            
            DirectoryInfo directoryInfoBase = new DirectoryInfo(strDirectoryBase);
            if (System.IO.Directory.Exists(directoryInfoBase.FullName) == true)
            {
                // Deleting and recreating the directory guarantees an empty target before the
                // copy. The temporary directory is never disposed here, so it outlives this call.
                System.IO.Directory.Delete(directoryInfoBase.FullName, true);
                System.IO.Directory.CreateDirectory(directoryInfoBase.FullName);
            }
            if (System.IO.Directory.Exists(strBaseISODir))
            {
                FileIOOperations.CopyDirectory(strBaseISODir, strDirectoryBase);
            }
            else
            {
                // Null signals that the base ISO directory does not exist.
                strDirectoryBase = null;
            }
            return strDirectoryBase;
        }

        /// <summary>
        /// Creates an ISO at the specified Output Directory using the properly configured ISO file structure
        /// </summary>
        /// <param name="strISODir">The directory of the base ISO file structure</param>
        /// <param name="strBinPath">The file path location to the isolinux.bin file</param>
        /// <param name="strCatalogPath">The file path location to the boot catalog file</param>
        /// <returns>Returns True if the ISO was created and false if otherwise</returns>
        private static bool MakeISOAtLocation(string strISODir, string strOutputFileName, string strBinPath, string strCatalogPath)
        {
            DirectoryInfo dllDir = new DirectoryInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string strExecutionDirectory = dllDir.Parent.FullName;
            string strOldCurrentDir = System.IO.Directory.GetCurrentDirectory();
            // The working directory is changed because genisoimage is given "." as its source and
            // the boot file paths are relative to the image root. This setting applies to the
            // whole process, so other threads that use relative paths will see it until it is
            // restored.
            System.IO.Directory.SetCurrentDirectory(strISODir);
            // The caller passes a full output path, so the directory change does not move it.
            DirectoryInfo outputDirectory = new DirectoryInfo(strOutputFileName);

            FileIOOperations.ConstructNestedFoldersIfNeeded(outputDirectory.Parent.FullName);
            ProcessRunner lRunner = new ProcessRunner();
            // genisoimage must sit beside this assembly. Its name has no extension, so it is
            // passed to RunProcess exactly as written.
            string strExeLocation = strExecutionDirectory + Path.DirectorySeparatorChar + "genisoimage";


            string strExecutionArgs = "-r -b \"" + strBinPath + "\"" +
                                              " -c \"" + strCatalogPath + "\"" +
                                              " -o \"" + strOutputFileName + "\"" +
                                              " -relaxed-filenames" + 
                                              " -no-emul-boot -boot-info-table .";

            string strOutput = "";
            string strError = "";
            int intExitCode = 1;

            try
            {
                lRunner.RunProcess(strExeLocation, strExecutionArgs, 0, out strOutput, out strError, out intExitCode);
            }
            finally
            {
                // Restoring the directory in finally keeps the process working directory unchanged
                // even when RunProcess throws. The exception still propagates to the caller.
                System.IO.Directory.SetCurrentDirectory(strOldCurrentDir);
            }

            // Only a zero exit code from genisoimage counts as success. Its output and error text
            // are not returned.
            return (intExitCode == 0);

        }


    }
}
