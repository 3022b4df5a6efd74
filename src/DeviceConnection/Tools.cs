namespace EvriNor.DeviceConnection
{
    public static class Tools
    {
        /// <summary>
        /// The 4-byte device id in hex, e.g. "0A1B2C3D".
        /// </summary>
        public static string getMacString(byte[] mac)
        {
            return BitConverter.ToString(mac).Replace("-", "");
        }

        /// <summary>
        /// An ASCII field of fixed length, up to its first NUL.
        /// </summary>
        public static string getStringFromArray(byte[] data, int offset, int length)
        {
            string text = System.Text.Encoding.ASCII.GetString(data, offset, length);
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
