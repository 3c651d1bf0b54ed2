namespace torneTec.Common.Matlab
{
    /// <summary>
    /// The reason why the MATLAB integration information is not properly initialized.
    /// </summary>
    public enum MatlabIntegrationErrorCode
    {
        /// <summary>
        /// No error.
        /// </summary>
        None,

        /// <summary>
        /// Initialize or TryInitialize has not been called.
        /// </summary>
        NotInitialized,

        /// <summary>
        /// The MATLAB integration file cannot be read as XML.
        /// </summary>
        FileCorrupted,

        /// <summary>
        /// The MATLAB integration file or its folder cannot be accessed.
        /// </summary>
        NoAccessRights,

        /// <summary>
        /// Any other failure.
        /// </summary>
        UnexpectedFailure
    }
}
