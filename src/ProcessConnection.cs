/*
 * Builds WMI connection options that enable impersonation and privileges, and connects a
 * management scope on a named machine. ConnectionScope takes options such as those from
 * ProcessConnectionOptions.
 */
using System.Management;
using System.Runtime.Versioning;

// https://stackoverflow.com/questions/7368219/stop-a-process-on-another-machine

namespace SerialLinkLib
{
    [SupportedOSPlatform("windows")]
    class ProcessConnection
    {
        public static ConnectionOptions ProcessConnectionOptions()
        {
            ConnectionOptions options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.Default,
                EnablePrivileges = true
            };
            return options;
        }

        public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
        {
            var connectScope = new ManagementScope
            {
                Path = new ManagementPath(@"\\" + machineName + path),
                Options = options
            };

            // Connects before returning, so callers get an already connected scope, and connection
            // failures throw here.
            connectScope.Connect();
            return connectScope;
        }
    }
}
