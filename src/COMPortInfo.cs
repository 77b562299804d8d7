/*
 * Lists the machine's Plug and Play devices through WMI and keeps those whose caption ends in a
 * port name in parentheses. For each one it stores the port's name, which is either a COM name or
 * a path, along with the whole caption and the device ID.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace SerialLinkLib
{
    [SupportedOSPlatform("windows")]
    internal class COMPortInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string DeviceID { get; set; } = "";

        /// <summary>
        /// One entry for each PnP entity whose caption ends in a port name in parentheses, such as
        /// "USB Serial Device (COM5)" or, with the WMI stand-in, "... (/path/of/pty)".
        /// </summary>
        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> comPortInfoList = [];

            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            // The scope and options come from ProcessConnection and name the local machine's
            // root\cimv2 namespace.
            ManagementScope connectionScope = ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\cimv2");

            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity");
            using ManagementObjectSearcher comPortSearcher = new ManagementObjectSearcher(connectionScope, objectQuery);

            foreach (ManagementObject obj in comPortSearcher.Get())
            {
                // A missing caption becomes an empty string, which never matches.
                string caption = obj["Caption"] as string ?? "";
                // The $ anchor requires the parenthesized name at the very end: "Device (COM12)"
                // gives COM12 and "Other USB serial device (/dev/ttyUSB7)" gives /dev/ttyUSB7,
                // while "Device (COM12) old" does not match.
                Match port = Regex.Match(caption, @"\((COM[0-9]+|/[^()]+)\)$");
                if (port.Success)
                {
                    comPortInfoList.Add(new COMPortInfo
                    {
                        Name = port.Groups[1].Value,
                        Description = caption,
                        DeviceID = obj["DeviceID"] as string ?? ""
                    });
                }
            }

            return comPortInfoList;
        }
    }
}
