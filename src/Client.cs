/*
 * Defines the view interface, the event-argument types and an abstract client that owns a Parser
 * and a serial Connection. Connect(port) opens the port and sends an identity query. When
 * QueryReturnEvent carries an ID reply that matches one of two known identity strings, the client
 * marks itself connected and raises ConnectionEvent, whose handler updates the view. SendCommand
 * passes data on only after that point. Disconnect closes the port, reports DISCONNECTED and
 * allows a new Connect.
 */
using System.Runtime.Versioning;

namespace SerialLinkLib
{
    //events and interfaces for view and control
    public interface IViewClient
    {
        public void Log(string str, params object[] args);
        public void SetConnected(bool state);
        public bool GetConnected();
    }

    /// <summary>
    /// Type holds one of ACK, FIN or ERR; the two-argument constructor leaves Status at 0.
    /// </summary>
    public class CommandReturnEventArgs : EventArgs
    {
        public int Type { get; }
        public const int ACK = 0;
        public const int FIN = 1;
        public const int ERR = 3;
        public string Command { get; }
        public uint Status { get; }
        public CommandReturnEventArgs(int evtType, string cmd) 
        { 
            this.Type = evtType;
            this.Command = cmd;
            this.Status = 0;
        }

        public CommandReturnEventArgs(int evtType, string cmd, uint status)
        {
            this.Type = evtType;
            this.Command = cmd;
            this.Status = status;
        }
    }

    /// <summary>
    /// Carries the queried command, its raw Result string and an Index with an IndexValid flag, all
    /// fixed at construction.
    /// </summary>
    public class QueryReturnEventArgs : EventArgs
    {
        public string Command { get; }
        public string Result { get; }

        public uint Index { get; }

        public bool IndexValid { get; }

        public QueryReturnEventArgs(string cmd, string result, uint idx, bool idxValid)
        {
            this.Command = cmd;
            this.Result = result;
            this.Index = idx;
            this.IndexValid = idxValid;
        }
    }

    public class ConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// ConnectionEvent_Handler acts only on DISCONNECTED or CONNECTED; any other value is just
        /// logged.
        /// </summary>
        public uint State { get; }
        public const uint DISCONNECTED = 0;
        public const uint CONNECTED = 1;
        /// <param name="state">state 0=disconnected, 1=connected</param>
        public ConnectionEventArgs(uint state) 
        {             
            this.State = state;
        }
    }


    [SupportedOSPlatform("windows")]
    public abstract class Client : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so every open, send and close goes
        /// through the same instance.
        /// </summary>
        private Connection Connection { get; set; }
        private protected readonly Parser parser;
        private readonly IViewClient view;
        /// <summary>
        /// Set only by a matching ID reply and cleared by Disconnect; SendCommand checks it.
        /// </summary>
        private bool isConnected;
        private readonly bool disposed;
        /// <summary>
        /// True while no port is open. Connect(string?) clears it only after the open succeeds and
        /// Disconnect sets it again, so a second Connect without a Disconnect is ignored.
        /// </summary>
        private bool allowConnect = true;

        /// <summary>
        /// The constructor subscribes parser.CommandHandler to CommandReturnEvent.
        /// </summary>
        public EventHandler CommandReturnEvent;
        public EventHandler QueryReturnEvent;
        public EventHandler ConnectionEvent;

        public Client(IViewClient view)
        {            
            // The parser is built first because Connection needs it to hand each received line to.
            parser = new Parser(this);
            Connection = new Connection(parser);
            CommandReturnEvent += parser.CommandHandler;
            this.view = view;

            // These subscriptions are what forward connection state and ID replies to the view.
            ConnectionEvent += ConnectionEvent_Handler;
            QueryReturnEvent += QueryReturnEvent_Handler;
        }

        private static void Log(string str, params object[] args)
        {
        }


        
        /// <summary>
        /// Commands are dropped without error until an identity reply has set isConnected.
        /// </summary>
        private protected void SendCommand(string cmd)
        {
            if (isConnected) Connection.Send(cmd);
        }


        public List<string> GetPorts()
        {
            List<string> ports = [];
            try
            {
                // Every port is printed, but only those whose device ID contains the fixed USB
                // identifier string are returned. On Win32Exception the ports gathered so far are
                // returned, which may be none.
                foreach (COMPortInfo portInfo in COMPortInfo.GetCOMPortsInfo())
                {
                    Console.WriteLine(string.Format("{0} – {1}", portInfo.Name, portInfo.Description));

                    if (portInfo.DeviceID.Contains(@"USB\VID_0483&PID_5740"))
                    {
                        ports.Add(portInfo.Name);
                    }
                }

            }
            catch (System.ComponentModel.Win32Exception err)
            {
                view.Log("Failed to load COM ports from system: " + err.ToString());
            }

            return ports;
        }

        public void Connect()
        {
            if (allowConnect)
            {
                Connection.Connect();
                allowConnect = false;
            }
        }

        /// <summary>
        /// If Connection.Connect throws, allowConnect stays true so a retry works. The view is not
        /// told of a connection here; that happens only when an ID reply passes
        /// QueryReturnEvent_Handler.
        /// </summary>
        public void Connect(String? str)
        {
            Log("Port: " + str);

            if (allowConnect)
            {
                Connection.Connect(str);
                allowConnect = false;
                Connection.Send("ID?");
                Connection.Send("ID?"); //yes we send twice
            }
        }

        public void Disconnect()
        {
            // Also taken when the port is open but no identity reply matched, so it is closed.
            if (!allowConnect)
            {
                isConnected = false;
                try
                {
                    Connection.Disconnect();
                }
                catch (System.InvalidOperationException err)
                {
                    Log("Failed to perform disconnect operation. Already disconnected?");
                    Log(err.ToString());
                }
                finally
                {
                    // Runs even if the close throws, so the view always sees DISCONNECTED and a
                    // new Connect is allowed. Cleared again once the reader thread has stopped, as
                    // an ID reply it parsed meanwhile may have set it.
                    isConnected = false;
                    ConnectionEvent?.Invoke(this, new ConnectionEventArgs(ConnectionEventArgs.DISCONNECTED));
                    allowConnect = true;
                }
            }
        }

        private void ConnectionEvent_Handler(object? sender, EventArgs e)
        {
            ConnectionEventArgs evt_e = (ConnectionEventArgs)e;
            if (evt_e.State == ConnectionEventArgs.CONNECTED)
            {
                view.SetConnected(true);
            }
            else if (evt_e.State == ConnectionEventArgs.DISCONNECTED)
            {
                view.SetConnected(false);
            }
            view.Log("ConnectionEvent");
        }

        private void QueryReturnEvent_Handler(object? sender, EventArgs e)
        {
            QueryReturnEventArgs evt_e = (QueryReturnEventArgs)e;
            view.Log("QueryReturnEvent (LinkControl)");
            if (evt_e.Command == "ID")
            {
                view.Log("ID: " + evt_e.Result);
                // The comparison skips the reply's first character. The length checks keep
                // Substring in range: a reply needs at least 15 characters for the 14-character
                // name and at least 18 for the 17-character one.
                if ((evt_e.Result.Length >= 15 && evt_e.Result.Substring(1, 14) == "GRIPKIT-EASY-L") ||
                    (evt_e.Result.Length >= 18 && evt_e.Result.Substring(1, 17) == "GRIPKIT-CR-EASY-L"))
                {
                    // Connect sends the query twice, so a repeated matching reply must not raise a
                    // second CONNECTED event.
                    if (!isConnected)
                    {
                        view.Log("GRIPKIT CR EASY connected");
                        isConnected = true;
                        ConnectionEvent?.Invoke(this, new ConnectionEventArgs(ConnectionEventArgs.CONNECTED));
                    }
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Connection is disposed only on the explicit Dispose path; the finalizer path
                // leaves it to Connection's own finalizer.
                if (disposing)
                {
                    Connection.Dispose(); // dispose managed state, ...
                }
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        ~Client()
        {
            Dispose(disposing: false);
        }
    }
}
