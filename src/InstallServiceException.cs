using System;

namespace torneTec.Common.Matlab
{
    /// <summary>
    /// The InstallServiceException class represents unrecoverable errors that happen while using the IInstallService or IMatlabQuery interface.
    /// That means every usage of the interface throws an InstallServiceException that contains either an inner exception (non
    /// InstallServiceException type) or additional detail information as error message. If an InstallServiceException that
    /// holds an inner exception is thrown, then you might want to display the error data recorded in the inner exception in
    /// case that an unrecoverable error occurred.
    /// </summary>
    public class InstallServiceException : Exception
    {
        /// <overloads>
        /// <summary>
        /// Initializes a new instance of the InstallServiceException class.
        /// </summary>
        /// <remarks>
        /// This constructor initializes the Message property of the new instance using an empty string.
        /// </remarks>
        /// </overloads>
        // documentation is provided above ("Overloads") 
        public InstallServiceException()
        {}

        // documentation is provided above ("Overloads") 
        public InstallServiceException(string message):base(message)
        {}

        // documentation is provided above ("Overloads") 
        public InstallServiceException(string message, Exception innerException):base(message, innerException)
        {}
    }
}
