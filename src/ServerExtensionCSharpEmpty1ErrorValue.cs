/*
 * Holds the result codes the extension sets on each command: success maps to HMI_S_OK and failure
 * to HMI_E_EXTENSION.
 */
namespace ServerExtensionCSharpEmpty1
{
    public class ServerExtensionCSharpEmpty1ErrorValue
    {

        public static TcHmiSrv.Core.ErrorValue ServerExtensionCSharpEmpty1Success = TcHmiSrv.Core.ErrorValue.HMI_S_OK;

        /// <summary>
        /// ExtensionResult Error.
        /// </summary>
        public static TcHmiSrv.Core.ErrorValue ServerExtensionCSharpEmpty1Fail = TcHmiSrv.Core.ErrorValue.HMI_E_EXTENSION;

    }
}
