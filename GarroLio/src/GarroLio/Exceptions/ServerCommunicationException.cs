namespace GarroLio.Exceptions
{
    /// <summary>
    /// Whenever the client connects to a remote processing server
    /// and a "server-side" error occurs, this type is raised to the client
    /// to communicate the error.
    /// </summary>
    public class ServerCommunicationException : QuarevelException
    {

        /// <summary>
        /// Stays empty unless the name-and-message constructor sets it.
        /// </summary>
        private string remoteExceptionName = "";

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        public ServerCommunicationException() { }

        /// <summary>
        /// Constructs a new instance with the specified description.
        /// </summary>
        /// <param name="msg">A human-readable description of the error.</param>
        public ServerCommunicationException(string msg) : base(msg) { }

        /// <summary>
        /// Constructs a new instance with the specified name and description.
        /// </summary>
        /// <param name="exceptionName">The name of the exception raised by the server.</param>
        /// <param name="msg">A human-readable description of the error.</param>
        public ServerCommunicationException(string exceptionName, string msg) : base(msg) 
        {
            // The server-side name is kept apart from the message. Only msg becomes Message.
            remoteExceptionName = exceptionName;
        }

        /// <summary>
        /// The name of the exception raised by the remote server.
        /// </summary>
        public string RemoteExceptionName
        {
            get
            {
                return remoteExceptionName;
            }
        }

    }

}
