using UnityEngine;
using Mirror;

/// <summary>
/// Arguments are handled in order, so "-port" must come before the start flag for the port to take
/// effect.
/// </summary>
public class CommandLineArgs : MonoBehaviour
{
    void Start()
    {
        // Check if we should start as a server
        string[] args = System.Environment.GetCommandLineArgs();
        for (int index = 0; index < args.Length; index++)
        {
            string arg = args[index];
            if (arg == "-server")
            {
                Debug.Log("Starting as dedicated server from command line");
                // Several start flags on one command line each trigger a start call in order.
                NetworkManager.singleton.StartServer();
            }
            else if (arg == "-host")
            {
                Debug.Log("Starting as host from command line");
                NetworkManager.singleton.StartHost();
            }
            else if (arg == "-client")
            {
                Debug.Log("Starting as client from command line");
                // Get server address from next argument if available
                if (index + 1 < args.Length)
                {
                    string serverAddress = args[index + 1];
                    NetworkManager.singleton.networkAddress = serverAddress;
                    Debug.Log($"Connecting to {serverAddress}");
                }
                // Without a following argument, the client connects to the networkAddress already
                // on the NetworkManager. The next argument is taken as the address even if it is
                // another flag.
                NetworkManager.singleton.StartClient();
            }
            else if (arg == "-port")
            {
                // Get port from next argument if available
                if (index + 1 < args.Length && ushort.TryParse(args[index + 1], out ushort port))
                {
                    NetworkManager.singleton.GetComponent<kcp2k.KcpTransport>().port = port;
                    Debug.Log($"Set port to {port}");
                }
            }
            else if (arg == "-batchmode")
            {
                // Unity is running in batch mode (headless)
                Debug.Log("Running in batch mode");
                // No automatic server start here, we'll let the command line args decide
            }
        }
    }
}
