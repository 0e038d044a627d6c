using System;
using System.IO;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Server.Stub;

namespace PELDEBEX.Client
{
    public static class Program
    {
        /// <summary>Arguments: the server's data file (the sample by default) and the name of the user to sign in (the first by default).</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json");
            var server = new InMemoryServer(dataFile);
            ServerProvider.Server = server;
            Global.Global.LoginUserId = SignIn.LogIn(server, args.Length > 1 ? args[1] : null);
            Application.EnableVisualStyles();
            Global.Global.FrmMain = new FrmMain();
            Application.Run(Global.Global.FrmMain);
        }
    }
}
