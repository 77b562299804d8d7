// Stand-in for the gripper itself on a serial line. socat makes a linked pty pair: the library
// opens one end (PortName), the stand-in the other. It registers itself in the file named by
// WMI_PNP_ENTITIES, which the WMI stand-in reads, and answers each line from a small table of
// values that its commands change. Run it as a program (it prints its port and serves until it is
// stopped), or create it in-process.

using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace SerialLinkLib.Stubs
{
    public sealed class GripperDevice : IDisposable
    {
        /// <summary>
        /// The identity that the library accepts.
        /// </summary>
        public const string DefaultIdentity = "GRIPKIT-CR-EASY-L";

        private readonly Process socat;
        private readonly SerialPort port;
        private readonly string dir;

        /// <summary>
        /// The reply value of each NAME? request; a test may change one.
        /// </summary>
        public Dictionary<string, string> Values { get; }

        private readonly List<string> log =
        [
            "[7,123400,0,\"Session started\"]",
            "[7,123456,1,\"Temperature warning\"]"
        ];

        /// <summary>
        /// The end of the pty pair that the library opens.
        /// </summary>
        public string PortName { get; }

        public GripperDevice(string identity = DefaultIdentity)
        {
            Values = new Dictionary<string, string>
            {
                ["ID"] = "\"" + identity + "\"",
                ["SN"] = "\"000123\"",
                ["FWVER"] = "[\"1.4.2\",1,4,2]",
                ["FLEXGRIPLIC"] = "1",
                ["FLEXGRIPADDR"] = "12",
                ["GRIPCFG"] = "[2.5,30.0,80]",
                ["POS"] = "40.0",
                ["IFACE"] = "1",
                ["DEVSTATE"] = "0",
                ["GRIPSTATE"] = "1",
                ["HOMEDIR"] = "0",
                ["DIAG"] = "[35.5,24.1,1200,0,0,1,0]",
                ["DEVPROPS"] = "[\"Gripper\",\"L\",\"PN-1001\",40.0,10.0,140.0]",
                ["LOGSESSION"] = "7",
                ["CYCLETIME"] = "[250,180]",
                ["DIO"] = "[1,0,1,0,0]",
                ["SETUPSTEPS"] = "[\"Home\",\"Grip part\",\"Release part\"]",
                ["SETUPPROTOCOL"] = "[\"line 1\",\"line 2\"]",
                ["SETUPDONE"] = "[1,0]",
                ["SETUPSTATE"] = "[0,2,5,1,3]",
            };

            dir = Directory.CreateTempSubdirectory("gripper-").FullName;
            PortName = Path.Combine(dir, "port");
            string ownEnd = Path.Combine(dir, "device");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={ownEnd}");
            for (int i = 0; i < 100 && !(File.Exists(PortName) && File.Exists(ownEnd)); ++i)
            {
                Thread.Sleep(50);
            }

            port = new SerialPort(ownEnd, 115200, Parity.None, 8, StopBits.One) { NewLine = "\n" };
            port.Open();
            new Thread(Serve) { IsBackground = true, Name = "GripperDevice" }.Start();

            string? entities = Environment.GetEnvironmentVariable("WMI_PNP_ENTITIES");
            if (!string.IsNullOrEmpty(entities))
            {
                File.AppendAllText(entities, $"USB\\VID_0483&PID_5740\\{Path.GetFileName(dir)}\tUSB serial device ({PortName})\n");
            }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    port.WriteLine(Answer(port.ReadLine().TrimEnd('\r')));
                }
            }
            catch (Exception)
            {
                // The port was closed: the device is gone.
            }
        }

        /// <summary>
        /// The reply to one line of the library's.
        /// </summary>
        private string Answer(string line)
        {
            lock (Values)
            {
                Match entry = Regex.Match(line, @"^LOG\[([0-9]+)\]\?$");
                if (entry.Success && int.TryParse(entry.Groups[1].Value, out int idx) && idx < log.Count)
                {
                    return $"LOG[{idx}]={log[idx]}";
                }
                if (line.EndsWith('?') && Values.TryGetValue(line[..^1], out string? value))
                {
                    return $"{line[..^1]}={value}";
                }

                bool enabled = Values["DEVSTATE"] == "1";
                switch (line)
                {
                    case "ENABLE":
                        Values["DEVSTATE"] = "1";
                        break;
                    case "DISABLE":
                        Values["DEVSTATE"] = "0";
                        break;
                    case "GRIP" or "RELEASE" or "HOME" when !enabled:
                        return $"ERR {line} 3";
                    case "GRIP":
                        (Values["POS"], Values["GRIPSTATE"]) = ("12.5", "2");
                        break;
                    case "RELEASE":
                        (Values["POS"], Values["GRIPSTATE"]) = ("40.0", "1");
                        break;
                    case "HOME":
                        (Values["POS"], Values["GRIPSTATE"]) = ("0.0", "0");
                        break;
                    case "RESTART" or "STORE":
                        break;
                    default:
                        return "ERR PARSER 14";
                }
                return "ACK " + line;
            }
        }

        public void Dispose()
        {
            port.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }

        public static void Main(string[] args)
        {
            using var device = new GripperDevice(args.Length > 0 ? args[0] : DefaultIdentity);
            Console.WriteLine(device.PortName);
            using var stopped = new ManualResetEventSlim();
            using var onTerm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
                System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });
            stopped.Wait();
        }
    }
}
