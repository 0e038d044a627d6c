/*
 * Holds the current server connection and forwards each message it raises to the default module's
 * Raise, which hands the message to registered message handlers.
 */
using PELDEBEX.Client.Framework;
using PELDEBEX.ServerCluster.Client;

namespace PELDEBEX.Client.Access.Proxy
{
    /// <summary>The server the client talks to; its messages go to the modules.</summary>
    public static class ServerProvider
    {
        private static IServer s_server;

        public static IServer Server
        {
            get { return s_server; }
            set
            {
                // Unhooking the old server first stops its messages from reaching the modules
                // after a switch; setting null clears the connection.
                if (s_server != null)
                    s_server.MessageReceived -= OnMessageReceived;
                s_server = value;
                if (s_server != null)
                    s_server.MessageReceived += OnMessageReceived;
            }
        }

        private static void OnMessageReceived(object sender, ServerMessageEventArgs e)
        {
            ModuleInfoCollection.DefaultModule.Raise(e.MessageType, e.Item);
        }
    }
}
