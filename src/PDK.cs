using System;

namespace Utilities.PDK
{
    public static class PDKUtilities
    {
        /// <summary>
        /// What is done with a custom bundle script: nothing, replace the stock apply_bundles.sh, or add it beside it
        /// </summary>
        public enum enumCustomScript
        {
            NONE,
            REPLACE,
            ADD
        }
    }

    public static class PDKComponents
    {
        /// <summary>
        /// The system type of the Linux bundles that the ISO holds
        /// </summary>
        public const String EnterpriseLinux = "EnterpriseLinux";
    }
}
