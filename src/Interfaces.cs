using System.Collections.Generic;
using Interfaces.Applications.Objects;

namespace Interfaces.Applications
{
    /// <summary>
    /// The caller's controller of a repository: it searches the repository and exports the bundles found
    /// </summary>
    public interface IController
    {
        /// <summary>
        /// Creates a search whose criteria the caller fills in
        /// </summary>
        IStatus CreateSearch(ref ISearch search);
        /// <summary>
        /// Finds the bundles of the repository that meet the search's criteria
        /// </summary>
        IStatus SearchRepositoryForBundles(ISearch search, IRepository repository, ref List<IBundle> lstBundles);
        /// <summary>
        /// Exports the bundles into a directory, with a download manager that follows the export
        /// </summary>
        IStatus ExportDeploymentPackForRepository(string strExportDirectory, List<IBundle> lstBundles, ref IDownloadManager downloadManager, string strLogFile);
    }
}

namespace Interfaces.Applications.Objects
{
    public enum eStatus
    {
        Success,
        Failure
    }

    public enum eSearchCriteria
    {
        SystemType
    }

    public interface IStatus
    {
        eStatus Status { get; }
    }

    public interface ISearch
    {
        Dictionary<eSearchCriteria, string> Criteria { get; set; }
    }

    public interface IRepository
    {
        string Name { get; set; }
    }

    public interface IBundle
    {
    }

    public interface IDownloadManager
    {
        int CurrentDownloads { get; }
        int TotalDownloads { get; }
        /// <summary>
        /// Gets the last error of the export, or an empty or null string when there is none
        /// </summary>
        string GetLastErrorMessage();
    }
}
