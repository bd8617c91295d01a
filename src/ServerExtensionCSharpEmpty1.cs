/*
 * Handles TwinCAT HMI server requests for this extension by matching each command's Mapping to an
 * action on a shared SQLConnecter. Init subscribes OnRequest to the request listener. Each request
 * first has its overall result set to OK, and then its commands are handled in turn.
 * WriteValueInit must run first: under a lock it configures log4net if needed and creates the
 * SQLConnecter that WriteValueDelete and WriteValueAdd use. A command that throws marks only
 * itself failed, so later commands in the same request still run.
 */
using System;

namespace ServerExtensionCSharpEmpty1
{
    public class ServerExtensionCSharpEmpty1 : TcHmiSrv.Core.Tools.Management.IServerExtension
    {
        /// <summary>
        /// Assigned only by WriteValueInit. Until then it is null, so delete or add commands throw
        /// and are reported as failed.
        /// </summary>
        private SQLConnecter sqlConnector;

        public TcHmiSrv.Core.ErrorValue Init()
        {
            // Without this subscription OnRequest never runs and no command is handled.
            requestListener.OnRequest += OnRequest;

            return TcHmiSrv.Core.ErrorValue.HMI_S_OK;
        }

        public static string AssemblyDirectory
        {
            get
            {
                String codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return System.IO.Path.GetDirectoryName(path);

            }
        }

        private readonly TcHmiSrv.Core.Listeners.RequestListener requestListener = new TcHmiSrv.Core.Listeners.RequestListener();
        private object myLock = new object();
        /// <summary>
        /// Set only after setup finishes, so a setup that throws leaves it false and the next
        /// WriteValueInit tries again.
        /// </summary>
        private bool initDone = false;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private void OnRequest(object sender, TcHmiSrv.Core.Listeners.RequestListenerEventArgs.OnRequestEventArgs e)
        {
            try
            {
                // Set the result for Request to OK
                e.Commands.Result = ServerExtensionCSharpEmpty1ErrorValue.ServerExtensionCSharpEmpty1Success;

                // Process all commands
                foreach (TcHmiSrv.Core.Command item in e.Commands)
                {
                    // Each command has its own try, so an exception fails only that command and
                    // puts the exception text in ResultString.
                    try
                    {
                        // Check if mapping equals one of our implemented commands
                        // Then get the parameters and call the mapped function
                        switch (item.Mapping)
                        {
                            case "WriteValueInit":

                                lock (myLock)
                                {
                                    // Checked inside the lock so concurrent WriteValueInit
                                    // commands cannot both create a connector.
                                    if (!initDone)
                                    {
                                        var s = AssemblyDirectory;
                                        string path1 = System.Reflection.Assembly.GetAssembly(typeof(ServerExtensionCSharpEmpty1)).Location;
                                        var ss = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                                        // Logging is configured from a fixed file only when no
                                        // configuration exists yet. A missing file throws
                                        // FileLoadException, which fails this command and leaves
                                        // initDone false.
                                        if (!log4net.LogManager.GetRepository().Configured)
                                        {
                                            s = @"C:\TwinCAT\Functions\TE2000-HMI-Engineering\Infrastructure\TcHmiServer\Latest\win-x86\log4net.config";
                                            var logConfig = new System.IO.FileInfo(s);
                                            if (!logConfig.Exists)
                                            {
                                                throw new System.IO.FileLoadException(string.Format("The configuration file {0} does not exist", logConfig));
                                            }

                                            log4net.Config.XmlConfigurator.Configure(logConfig);
                                        }

                                        sqlConnector = new SQLConnecter();
                                        sqlConnector.Do();

                                        initDone = true;

                                        // s holds the config file path if log4net was configured
                                        // here, and the assembly directory otherwise.
                                        log.Info("path1 =" + path1);
                                        log.Info("s =" + s);
                                        log.Info("ss =" + ss);

                                        log.InfoFormat("Initializing WriteValueInit {0}", item.WriteValue);

                                    }
                                }
                                break;

                            case "WriteValueDelete":
                                // An unset or null value deletes nothing but still reports
                                // success.
                                if (item.IsSet && item.WriteValue != null)
                                {
                                    // The value must be an integer string, or Int32.Parse throws
                                    // and the command fails.
                                    int index = Int32.Parse((string)item.WriteValue);
                                    sqlConnector.DeleteLine(index);
                                }

                                item.ExtensionResult = ServerExtensionCSharpEmpty1ErrorValue.ServerExtensionCSharpEmpty1Success;
                                item.ResultString = "Unknown command '" + item.Mapping + "' not handled.";


                                break;

                            case "WriteValueAdd":

                                if (item.IsSet && item.WriteValue != null)
                                {
                                    // The value must be a JSON object string. Its Test1, Test2,
                                    // Test3 and ComboBox properties are passed to AddItem, and
                                    // invalid JSON fails the command.
                                    Data data = Newtonsoft.Json.JsonConvert.DeserializeObject<Data>((string)item.WriteValue);

                                    sqlConnector.AddItem(data.Test1, data.Test2, data.Test3, data.ComboBox);
                                }

                                item.ExtensionResult = ServerExtensionCSharpEmpty1ErrorValue.ServerExtensionCSharpEmpty1Success;
                                item.ResultString = "Unknown command '" + item.Mapping + "' not handled.";

                                break;

                            case "GetDataValue":
                                // Reads SQLConnecter's static MyData and does not depend on
                                // sqlConnector or initDone.
                                item.ReadValue = SQLConnecter.MyData;
                                item.ExtensionResult = ServerExtensionCSharpEmpty1ErrorValue.ServerExtensionCSharpEmpty1Success;
                                item.ResultString = "Unknown command '" + item.Mapping + "' not handled.";

                                break;

                            default:
                                // Any unrecognised Mapping is reported as a failure instead of
                                // being ignored.
                                item.ExtensionResult = ServerExtensionCSharpEmpty1ErrorValue.ServerExtensionCSharpEmpty1Fail;
                                item.ResultString = "Unknown command '" + item.Mapping + "' not handled.";
                                break;

                        }
                    }
                    catch (Exception ex)
                    {
                        // Set the result for the specific command to failed
                        item.ExtensionResult = ServerExtensionCSharpEmpty1ErrorValue.ServerExtensionCSharpEmpty1Fail;
                        item.ResultString = "Calling command '" + item.Mapping + "' failed! Additional information: " + ex.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-command handling, which are rethrown as
                // a TcHmiException carrying HMI_E_EXTENSION.
                throw new TcHmiSrv.Core.General.TcHmiException(ex.ToString(), TcHmiSrv.Core.ErrorValue.HMI_E_EXTENSION);
            }
        }



    }
}
