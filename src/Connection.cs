/*
 * Wraps one Windows serial port and a background reader thread. Connect(port) opens the port and
 * starts the thread, which reads newline-terminated lines and hands each non-empty one to the
 * parser. Send writes one line and tears the connection down if the write fails. The caller and
 * the reader thread share threadExit and serialPort. Connect must precede Send or Disconnect, and
 * a second Connect without a Disconnect throws.
 */
using System.Runtime.Versioning;

namespace SerialLinkLib
{
    [SupportedOSPlatform("windows")]
    internal class Connection : IDisposable
    {
        private readonly Parser parser;
        private Thread? inputWorker = null;
        /// <summary>
        /// Set true by __Disconnect to stop the loop. The reader thread also sets it itself when a
        /// read fails with anything but a timeout.
        /// </summary>
        private bool threadExit = false;
        /// <summary>
        /// Null means no port is open. Connect requires null, while Send and Disconnect require a
        /// port.
        /// </summary>
        private System.IO.Ports.SerialPort? serialPort = null;

#pragma warning disable CS8625 // normal destructor assigns null

        public Connection(Parser parser)
        {
            this.parser = parser;
            serialPort = null;
        }

        /// <summary>
        /// Releases the port; the reader thread's next read then fails and ends its loop.
        /// </summary>
        void IDisposable.Dispose()
        {
            serialPort?.Dispose();
        }

        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// The finalizer closes the port if it is still open.
        /// </summary>
        ~Connection()
        {
            if (serialPort != null && serialPort.IsOpen) serialPort.Close();
        }

        public void Connect()
        {
            throw new NotImplementedException("Feature not available");
        }

        public void Connect(string port)
        {
            if (port == null) throw new System.ArgumentNullException("Null argument not allowed");
            else if (port.Length <= 0) throw new System.ArgumentOutOfRangeException("Port string length must be greater than 0");

            if (serialPort == null)
            {
                Log("Opening serial port " + port);
                // The port runs at 115200 baud, 8 data bits, no parity, one stop bit and no
                // handshake. Lines end in "\n", and the read buffer is 1024*10 = 10240 bytes.
                serialPort = new System.IO.Ports.SerialPort(port, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                serialPort.Handshake = System.IO.Ports.Handshake.None;
                serialPort.NewLine = "\n";
                serialPort.ReadBufferSize = 1024 * 10;

                try
                {
                    serialPort.Open();
                    serialPort.ReadTimeout = 500;
                }
                catch (Exception err)
                {
                    // A failed open disposes the port and resets it to null so a later Connect can
                    // try again; the exception still reaches the caller.
                    serialPort.Dispose();
                    serialPort = null;
                    Log(err.ToString());
                    throw;
                }

                // Throws away any bytes already buffered at open, so the reader starts with fresh
                // input.
                serialPort.ReadExisting();
                Log("Serial port opened");

                threadExit = false;
                inputWorker = new Thread(
                    () =>
                    {
                        while (!threadExit)
                        {
                            string? line;
                            try
                            {
                                // With the 500 ms ReadTimeout, ReadLine returns at least twice a
                                // second through TimeoutException, so the loop rechecks
                                // threadExit.
                                line = serialPort.ReadLine();
                            }
                            catch (TimeoutException)
                            {
                                line = null;
                            }
                            catch (Exception)
                            {
                                line = null;
                                threadExit = true;
                            }

                            // parser.Parse runs on this reader thread, not on the caller's thread.
                            // Timeouts and empty lines are only logged.
                            if (line != null && line.Length > 0)
                            {
                                parser.Parse(line);
                            }
                            else
                            {
                                Log("No input data");
                            }
                        }

                        Log("inputWorker terminated");
                    }
                );
                inputWorker.Name = "InputWorker";
                inputWorker.IsBackground = true; //will die if master thread dies
                inputWorker.Start();
            }
            else
            {
                Log("Serial port is not null");
                throw new System.InvalidOperationException("Port already initialized");
            }
        }

        public void Disconnect()
        {
            if (serialPort != null)
            {
                // Throws InvalidOperationException if no port is open.
                __Disconnect();
            }
            else
            {
                throw new System.InvalidOperationException("Port not initialized");
            }
        }

        public bool IsConnected()
        {
            return (serialPort != null) && (serialPort.IsOpen);
        }

        public void Send(string str)
        {
            if (str == null) throw new System.ArgumentNullException("Null argument not allowed");
            else if (str.Length <= 0) throw new System.ArgumentOutOfRangeException("String length must be greater than 0");

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    Log("SENDING " + str);
                    try
                    {
                        // WriteLine appends NewLine, so the device receives the string followed by
                        // "\n".
                        serialPort.WriteLine(str);
                    }
                    catch (IOException err)
                    {
                        Log("Failed to send string: " + err.GetType().ToString());
                        // On IOException the connection is closed here and the caller sees no
                        // exception. The port is then null, so later Send calls throw "Port not
                        // initialized".
                        __Disconnect();
                    }
                }
                else
                {
                    throw new System.InvalidOperationException("Not connected");
                }
            }
            else
            {
                throw new System.InvalidOperationException("Port not initialized");
            }
        }

        /// <summary>
        /// The thread is stopped and joined before the port closes, so it is no longer reading when
        /// Close runs. Join can wait about one 500 ms read timeout. A failed Close is only logged,
        /// and the port is still disposed and set to null.
        /// </summary>
        private void __Disconnect()
        {
            threadExit = true;
            inputWorker?.Join();
            inputWorker = null;
            try
            {
                serialPort.Close();
            }
            catch (Exception err)
            {
                Log("Close exception: " + err.ToString());
            }
            finally
            {
                serialPort.Dispose();
                serialPort = null;
                Log("Serial port set to null");
            }
        }

        private static void Log(string str, params object[] args)
        {
        }

#pragma warning restore CS8625
    }
}
