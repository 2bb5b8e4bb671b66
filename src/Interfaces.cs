using System.Collections.Generic;
using Interfaces.Applications.Objects;

namespace Interfaces.Applications
{
    /// <summary>
    /// The caller's controller of a repository: it searches the repository and exports the bundles found
    /// </summary>
    public interface IController
    {
        IStatus CreateSearch(ref ISearch search);
        IStatus SearchRepositoryForBundles(ISearch search, IRepository repository, ref List<IBundle> lstBundles);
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
        string GetLastErrorMessage();
    }
}
