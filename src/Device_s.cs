using EvriNor.ConfigProvider;
using EvriNor.DeviceConnection;
using EvriNor.DeviceProtocol;

namespace EvriNor
{
    /// <summary>
    /// One tab's device: its configuration, the copy taken when it was last opened, saved, read or
    /// written, the editor form DeviceTab hosts, and the connection.
    /// </summary>
    public class Device_s
    {
        public ConfigMain localConfig;
        public ConfigMain savedConfig;
        public string lastPassword = "";
        public Form activeOption;
        public string filePath;
        public Connection connection;
        public Protocol protocol;

        public void setSaved()
        {
            savedConfig = localConfig?.Clone();
        }

        public string GetString()
        {
            string text = localConfig.getName();
            if (localConfig.HasChanged(savedConfig))
            {
                text += "*";
            }
            if (connection != null)
            {
                text += " @ " + connection.getPortIdent();
            }
            return text;
        }
    }
}
