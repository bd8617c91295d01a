// Stand-in for the HMI server's extension API, which no registry serves. It holds only what the
// extension uses, and gives the host's side one way in: RequestListener.Handle.
using System;
using System.Collections.Generic;

namespace TcHmiSrv.Core
{
    /// <summary>
    /// Result of a request or of one command; 0 is success.
    /// </summary>
    public enum ErrorValue
    {
        HMI_S_OK = 0,
        HMI_E_EXTENSION
    }

    /// <summary>
    /// One command of a request, addressed to the extension by its mapping name.
    /// </summary>
    public class Command
    {
        private object writeValue;

        public Command(string mapping)
        {
            Mapping = mapping;
        }

        public string Mapping { get; }

        /// <summary>
        /// True once a write value has been given, even a null one.
        /// </summary>
        public bool IsSet { get; private set; }

        public object WriteValue
        {
            get { return writeValue; }
            set
            {
                writeValue = value;
                IsSet = true;
            }
        }

        public object ReadValue { get; set; }

        public ErrorValue ExtensionResult { get; set; }

        public string ResultString { get; set; }
    }

    /// <summary>
    /// The commands of one request, with the request's own result.
    /// </summary>
    public class CommandGroup : List<Command>
    {
        public ErrorValue Result { get; set; }
    }
}

namespace TcHmiSrv.Core.Tools.Management
{
    /// <summary>
    /// What the host loads and initialises.
    /// </summary>
    public interface IServerExtension
    {
        ErrorValue Init();
    }
}

namespace TcHmiSrv.Core.Listeners.RequestListenerEventArgs
{
    public class OnRequestEventArgs : EventArgs
    {
        public OnRequestEventArgs(CommandGroup commands)
        {
            Commands = commands;
        }

        public CommandGroup Commands { get; }
    }
}

namespace TcHmiSrv.Core.Listeners
{
    /// <summary>
    /// Raises OnRequest for each request the host hands it. Every listener records itself when it
    /// is created, so the host knows the listeners of the extensions it loaded.
    /// </summary>
    public class RequestListener
    {
        private static readonly List<RequestListener> created = new List<RequestListener>();

        public RequestListener()
        {
            created.Add(this);
        }

        public event EventHandler<RequestListenerEventArgs.OnRequestEventArgs> OnRequest;

        /// <summary>
        /// The listeners created so far, oldest first.
        /// </summary>
        public static IReadOnlyList<RequestListener> Created
        {
            get { return created; }
        }

        /// <summary>
        /// The host's way in: hands a request to the extension.
        /// </summary>
        public void Handle(CommandGroup commands)
        {
            OnRequest?.Invoke(this, new RequestListenerEventArgs.OnRequestEventArgs(commands));
        }
    }
}

namespace TcHmiSrv.Core.General
{
    /// <summary>
    /// Thrown by an extension to fail a whole request.
    /// </summary>
    public class TcHmiException : Exception
    {
        public TcHmiException(string message, ErrorValue result) : base(message)
        {
            Result = result;
        }

        public ErrorValue Result { get; }
    }
}
