using System;

namespace torneTec.Common.Matlab
{
    /// <summary>
    /// The platforms of MATLAB installations to search for.
    /// </summary>
    [Flags]
    public enum MatlabPlatformFilter
    {
        /// <summary>
        /// 32 bit MATLAB installations.
        /// </summary>
        MatlabX86 = 1,

        /// <summary>
        /// 64 bit MATLAB installations.
        /// </summary>
        MatlabX64 = 2
    }
}
