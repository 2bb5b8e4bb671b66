using System.IO;
using System.Linq;

namespace PluginPayload
{
    public interface IPayload
    {
        /// <summary>
        /// Gets the path of the newest local payload file of the plugin
        /// </summary>
        string GetLatestLocalPayloadFile();
    }

    public class Payload : IPayload
    {
        private readonly string strPluginDirectory;
        private readonly string strName;

        /// <summary>
        /// A plugin's payloads: the cab files in plugins/strName beside this assembly
        /// </summary>
        /// <param name="strName">The name of the plugin</param>
        public Payload(string strName)
        {
            DirectoryInfo dllDir = new DirectoryInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            this.strName = strName;
            strPluginDirectory = dllDir.Parent.FullName + Path.DirectorySeparatorChar + "plugins" + Path.DirectorySeparatorChar + strName;
        }

        /// <summary>
        /// Gets the newest cab file of the plugin
        /// </summary>
        /// <returns>Returns the newest cab file, or a path that does not exist when the plugin has none</returns>
        public string GetLatestLocalPayloadFile()
        {
            DirectoryInfo pluginDir = new DirectoryInfo(strPluginDirectory);
            FileInfo latestFile = null;
            if (pluginDir.Exists)
            {
                latestFile = pluginDir.GetFiles("*.cab").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            }
            return latestFile != null ? latestFile.FullName : strPluginDirectory + Path.DirectorySeparatorChar + strName + ".cab";
        }
    }
}
