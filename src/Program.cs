using EvriNor.ConfigProvider;
using EvriNor.DeviceProtocol;

namespace EvriNor
{
    public static class Program
    {
        /// <summary>
        /// The configuration and the protocol of the selected tab; the views and ConfigMain read them.
        /// </summary>
        public static ConfigMain activeConfig;
        public static Protocol deviceProtocol;
        /// <summary>
        /// Manifest resource name of the help for the page DeviceTab shows.
        /// </summary>
        public static string helpFile = "EvriNor.HelpFiles.Start.rtf";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
