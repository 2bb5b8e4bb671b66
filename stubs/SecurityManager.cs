// Stand-in for the maker's security component, which can't be had: Verify accepts a file only when
// osslsigncode finds its Authenticode signature valid and chained to a certificate in
// trusted_signers.pem beside this assembly.
using System.IO;
using ProcessThreads;

namespace DellSecurityManager
{
    public class Secure
    {
        /// <summary>
        /// Checks that a file is signed by a trusted signer and unchanged since it was signed
        /// </summary>
        /// <param name="strFile">The path to the signed file</param>
        /// <returns>Returns true if the signature verifies, false otherwise</returns>
        public bool Verify(string strFile)
        {
            DirectoryInfo dllDir = new DirectoryInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string strTrustedSigners = dllDir.Parent.FullName + Path.DirectorySeparatorChar + "trusted_signers.pem";
            string strOutput = "";
            string strError = "";
            int intExitCode = 1;
            new ProcessRunner().RunProcess("osslsigncode", "verify -CAfile \"" + strTrustedSigners + "\" -in \"" + strFile + "\"", 0, out strOutput, out strError, out intExitCode);
            return (intExitCode == 0);
        }
    }
}
