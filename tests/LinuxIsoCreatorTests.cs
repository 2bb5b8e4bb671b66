/*
 * These xUnit tests check LinuxIsoCreator.CreateLinuxISO from the outside. Each test builds a real
 * ISO from a controller that exports one bundle file, then reads the image back with isoinfo.
 * xUnit creates a new instance for each test, so every test gets a fresh temporary folder and
 * controller, and Dispose deletes that folder. The constructor resets the static payload to the
 * "DTK" plugin because some tests swap it. Other tests make the payload or a controller step fail
 * and check that creation returns false and leaves no image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Interfaces.Applications;
using Interfaces.Applications.Objects;
using ProcessThreads;
using Utilities;
using Utilities.PDK;
using Xunit;

// CreateLinuxISO changes the process's working directory and LinuxIsoCreator.ISOPayload is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinuxIsoCreation.Tests
{
    public class LinuxIsoCreatorTests : IDisposable
    {
        private readonly TemporaryDirectory tempDirectory = new TemporaryDirectory();
        private readonly TestController controller = new TestController();
        private readonly string strTarget;
        private readonly string strIso;

        public LinuxIsoCreatorTests()
        {
            // Without this reset, a payload set by an earlier test would carry over into the next
            // one.
            LinuxIsoCreator.ISOPayload = new PluginPayload.Payload("DTK");
            strTarget = Path.Combine(tempDirectory.TempDirectoryString, "target");
            strIso = Path.Combine(strTarget, "linuxIso.iso");
            // The bundle lives outside the target, so the only copy in the image is the one the
            // controller exports.
            controller.strBundle = Path.Combine(tempDirectory.TempDirectoryString, "linux_bundle.bin");
            File.WriteAllText(controller.strBundle, "bundle");
        }

        public void Dispose()
        {
            tempDirectory.Dispose();
        }

        private string RunIsoinfo(string strArguments)
        {
            string strOutput;
            string strError;
            int intExitCode;
            // -R lists Rock Ridge names, so paths are compared in their real case. A nonzero exit
            // fails the test at once.
            new ProcessRunner().RunProcess("isoinfo", "-R -i \"" + strIso + "\" " + strArguments, 0, out strOutput, out strError, out intExitCode);
            Assert.Equal(0, intExitCode);
            return strOutput;
        }

        [Fact]
        public void CreatesIsoWithStockScriptAndLinuxBundles()
        {
            string strError = null;
            // strError is passed as the assertion message, so a failure shows the creator's
            // reason.
            Assert.True(LinuxIsoCreator.CreateLinuxISO(strTarget, new TestRepository(), controller, ref strError), strError);
            // The creator is expected to fill in the search that the controller created, asking
            // for EnterpriseLinux bundles.
            Assert.Equal(PDKComponents.EnterpriseLinux, controller.search.Criteria[eSearchCriteria.SystemType]);
            Assert.Contains("/drm_files/repository/linux_bundle.bin", RunIsoinfo("-f"));
            Assert.Contains("/isolinux/boot.catalog", RunIsoinfo("-f"));
            Assert.Contains("Applies every bundle", RunIsoinfo("-x /drm_files/apply_bundles.sh"));
        }

        [Theory]
        [InlineData(PDKUtilities.enumCustomScript.REPLACE, "apply_bundles.sh")]
        [InlineData(PDKUtilities.enumCustomScript.ADD, "custom_bundles.sh")]
        public void CustomScriptStandsInImage(PDKUtilities.enumCustomScript enumCustomScript, string strImageName)
        {
            // The script is named custom_bundles.sh. In ADD mode the image is expected to hold it
            // at /drm_files/custom_bundles.sh, and in REPLACE mode at /drm_files/apply_bundles.sh.
            string strScript = Path.Combine(tempDirectory.TempDirectoryString, "custom_bundles.sh");
            File.WriteAllText(strScript, "echo custom");
            string strError = null;
            Assert.True(LinuxIsoCreator.CreateLinuxISO(strScript, enumCustomScript, strTarget, new TestRepository(), controller, ref strError), strError);
            Assert.Equal("echo custom", RunIsoinfo("-x /drm_files/" + strImageName));
            // ADD keeps the stock script beside the custom one.
            Assert.Equal(enumCustomScript == PDKUtilities.enumCustomScript.ADD, RunIsoinfo("-x /drm_files/apply_bundles.sh").Contains("Applies every bundle"));
            Assert.Contains("/drm_files/repository/linux_bundle.bin", RunIsoinfo("-f"));
        }

        [Fact]
        public void EmptyTargetWritesIsoInWorkingDirectory()
        {
            string strOldCurrentDir = Directory.GetCurrentDirectory();
            // An empty target is expected to resolve against the working directory. The finally
            // block restores that directory so later tests are not affected.
            Directory.SetCurrentDirectory(tempDirectory.TempDirectoryString);
            try
            {
                string strError = null;
                Assert.True(LinuxIsoCreator.CreateLinuxISO("", new TestRepository(), controller, ref strError), strError);
                Assert.True(File.Exists(Path.Combine(tempDirectory.TempDirectoryString, "linuxIso.iso")));
            }
            finally
            {
                Directory.SetCurrentDirectory(strOldCurrentDir);
            }
        }

        [Fact]
        public void MissingCustomScriptFailsCreation()
        {
            string strError = null;
            // A script path that does not exist must fail creation with this error prefix and
            // without writing an image.
            Assert.False(LinuxIsoCreator.CreateLinuxISO(Path.Combine(tempDirectory.TempDirectoryString, "missing.sh"), PDKUtilities.enumCustomScript.REPLACE, strTarget, new TestRepository(), controller, ref strError));
            Assert.StartsWith("Error while inserting custom bundle script", strError);
            Assert.False(File.Exists(strIso));
        }

        [Theory]
        [InlineData("Missing")]
        [InlineData("Untrusted")]
        public void RefusesMissingOrUntrustedPayload(string strPlugin)
        {
            // The Missing plugin has no cab file, so Payload returns a path that does not exist.
            // The Untrusted plugin's payload is expected to be refused.
            LinuxIsoCreator.ISOPayload = new PluginPayload.Payload(strPlugin);
            string strError = null;
            Assert.False(LinuxIsoCreator.CreateLinuxISO(strTarget, new TestRepository(), controller, ref strError));
            Assert.StartsWith("Could not create base directory structure", strError);
            // A null search shows the controller was never called, so the payload is checked
            // before any repository work.
            Assert.Null(controller.search);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UsesNewestPayloadOfPlugin(bool blnTrustedNewest)
        {
            // The plugin folder is built beside the test binaries, where Payload looks for
            // plugins/<name>.
            string strPluginDirectory = Path.Combine(AppContext.BaseDirectory, "plugins", "Newest");
            Directory.CreateDirectory(strPluginDirectory);
            try
            {
                string strTrusted = Path.Combine(strPluginDirectory, "trusted.cab");
                string strUntrusted = Path.Combine(strPluginDirectory, "untrusted.cab");
                File.Copy(Path.Combine(AppContext.BaseDirectory, "plugins", "DTK", "isopayload.cab"), strTrusted);
                File.Copy(Path.Combine(AppContext.BaseDirectory, "plugins", "Untrusted", "isopayload.cab"), strUntrusted);
                // Payload picks the cab with the latest LastWriteTimeUtc. When blnTrustedNewest is
                // true, untrusted.cab is backdated by one day, trusted.cab is chosen and creation
                // succeeds. When it is false, the reverse happens and creation fails.
                File.SetLastWriteTimeUtc(blnTrustedNewest ? strUntrusted : strTrusted, DateTime.UtcNow.AddDays(-1));
                LinuxIsoCreator.ISOPayload = new PluginPayload.Payload("Newest");
                string strError = null;
                Assert.Equal(blnTrustedNewest, LinuxIsoCreator.CreateLinuxISO(strTarget, new TestRepository(), controller, ref strError));
            }
            finally
            {
                // The folder is removed so this plugin does not remain for later runs.
                Directory.Delete(strPluginDirectory, true);
            }
        }

        [Fact]
        public void DownloadManagerErrorFailsCreation()
        {
            // The download manager reports 0 of 1 bundles done with this message, and the creator
            // must return that same message as strError.
            controller.strDownloadError = "Bundle download failed";
            string strError = null;
            Assert.False(LinuxIsoCreator.CreateLinuxISO(strTarget, new TestRepository(), controller, ref strError));
            Assert.Equal("Bundle download failed", strError);
            Assert.False(File.Exists(strIso));
        }

        [Theory]
        [InlineData("CreateSearch")]
        [InlineData("SearchRepositoryForBundles")]
        [InlineData("ExportDeploymentPackForRepository")]
        public void ControllerFailureFailsCreation(string strFailingCall)
        {
            // Only the named call answers Failure. Every one of the three calls must stop creation
            // on its own.
            controller.strFailingCall = strFailingCall;
            string strError = null;
            Assert.False(LinuxIsoCreator.CreateLinuxISO(strTarget, new TestRepository(), controller, ref strError));
            Assert.False(File.Exists(strIso));
        }

        // The caller's part: a controller that exports one bundle file.
        private class TestController : IController
        {
            public string strBundle;
            public string strFailingCall;
            public string strDownloadError;
            public ISearch search;

            /// <summary>
            /// Maps a call name to a status, so a test can make exactly one step fail.
            /// </summary>
            private IStatus Answer(string strCall)
            {
                return new TestStatus { Status = strCall == strFailingCall ? eStatus.Failure : eStatus.Success };
            }

            public IStatus CreateSearch(ref ISearch search)
            {
                // The search is also kept in a field so tests can read the criteria the creator
                // set, or see that none was created.
                search = this.search = new TestSearch();
                return Answer("CreateSearch");
            }

            public IStatus SearchRepositoryForBundles(ISearch search, IRepository repository, ref List<IBundle> lstBundles)
            {
                // The search and repository are ignored, and the same single bundle is always
                // returned.
                lstBundles = new List<IBundle> { new TestBundle { strFile = strBundle } };
                return Answer("SearchRepositoryForBundles");
            }

            public IStatus ExportDeploymentPackForRepository(string strExportDirectory, List<IBundle> lstBundles, ref IDownloadManager downloadManager, string strLogFile)
            {
                Directory.CreateDirectory(strExportDirectory);
                foreach (TestBundle bundle in lstBundles)
                {
                    File.Copy(bundle.strFile, Path.Combine(strExportDirectory, Path.GetFileName(bundle.strFile)));
                }
                // With an error set, no bundle counts as done, although the file was still copied.
                int intDone = strDownloadError == null ? lstBundles.Count : 0;
                downloadManager = new TestDownloadManager { CurrentDownloads = intDone, TotalDownloads = lstBundles.Count, strLastError = strDownloadError };
                return Answer("ExportDeploymentPackForRepository");
            }
        }

        private class TestStatus : IStatus
        {
            public eStatus Status { get; set; }
        }

        private class TestSearch : ISearch
        {
            public Dictionary<eSearchCriteria, string> Criteria { get; set; }
        }

        private class TestRepository : IRepository
        {
            public string Name { get; set; }
        }

        private class TestBundle : IBundle
        {
            public string strFile;
        }

        private class TestDownloadManager : IDownloadManager
        {
            public int CurrentDownloads { get; set; }
            public int TotalDownloads { get; set; }
            public string strLastError;

            public string GetLastErrorMessage()
            {
                return strLastError;
            }
        }
    }
}
