/*
 * Turns text lines from the device into events on the shared Client and holds helpers that read
 * single values out of reply text. Parse sorts a line into an acknowledgement (ACK), an error
 * (ERR), or a NAME=value or NAME[index]=value query reply. It raises client.CommandReturnEvent or
 * client.QueryReturnEvent on the client passed to the constructor. Parse leaves reply values as
 * raw text; the Check helpers convert such text into numbers, booleans, quoted strings, arrays or
 * vectors, and return false on bad input. StatusToStr and StatusToMsg map device status codes to
 * names and sentences, which CommandHandler uses when it reports command results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace SerialLinkLib
{
    /// <summary>
    /// Keeps the offending text in Str; the base Exception message is left at its default.
    /// </summary>
    class ParserException : Exception
    {
        public ParserException(string str)
        {
            Str = str;
        }
        public string Str { get; }
    }

    [SupportedOSPlatform("windows")]
    class Parser
    {
        /// <summary>
        /// Parse raises its events through this client's event fields.
        /// </summary>
        readonly Client client;
        /// <summary>
        /// Fixes the decimal separator to '.', so CheckFloat reads "12.5" the same way whatever
        /// culture the machine uses.
        /// </summary>
        readonly NumberFormatInfo format;

        public Parser(Client client)
        {
            this.client = client;
            format = new NumberFormatInfo
            {
                NumberDecimalSeparator = "."
            };
        }

        /// <summary>
        /// Handles one complete line. Events are raised through ?., so a line parses without error
        /// even when nothing is attached.
        /// </summary>
        public void Parse(string msg)
        {
            // Lines shorter than three characters cannot hold any prefix, so they are logged and
            // dropped.
            if (msg.Length < 3)
            {
                Log("Message too short (at least 4 characters expected): {0}", msg);
                return;
            }

            // For ACK lines the command is taken from index 4, skipping the separator. "ACK GRIP"
            // reports GRIP, but only if CheckCommandName knows the name.
            if (msg.Substring(0, 3) == "ACK")
            {
                if (msg.Length > 4)
                {
                    var command = msg.Substring(4, msg.Length - 4);
                    if (CheckCommandName(command))
                    {
                        client.CommandReturnEvent?.Invoke(this, new CommandReturnEventArgs(CommandReturnEventArgs.ACK, command));
                    }
                    else
                    {
                        Log("Expected valid command name after ACK: {0}", command);
                    }
                }
                else
                {
                    // A bare "ACK" or "ACK " (length 3 or 4) is reported with the whole line as
                    // the command.
                    client.CommandReturnEvent?.Invoke(this, new CommandReturnEventArgs(CommandReturnEventArgs.ACK, msg));
                }
            }
            else if (msg.Length > 3 && msg.Substring(0, 4) == "ERR ")
            {
                // The ERR event is raised here with the whole line, and raised again below when a
                // command and status can be read from it.
                Log(msg);
                client.CommandReturnEvent?.Invoke(this, new CommandReturnEventArgs(CommandReturnEventArgs.ERR, msg));

                if (msg.Length > 4)
                {
                    // A split limit of 2 keeps everything after the first space in the second
                    // part. "ERR GRIP 18" gives GRIP and 18, while "ERR 7" gives the single token
                    // 7.
                    string[] substr = msg.Substring(4, msg.Length - 4).Split(new[] { ' ' }, 2);

                    if (substr.Length == 1)
                    {
                        // A lone numeric token is a generic status; for example, 7 is looked up as
                        // E_TIMEOUT. A non-numeric token only produces CheckUInt's log.
                        if (CheckUInt(substr[0], out uint status))
                        {
                            Log("Device returned generic error {0}: {1}", StatusToStr(status), StatusToMsg(status));
                        }
                    }
                    else if (substr.Length == 2)
                    {
                        if (CheckCommandName(substr[0]))
                        {
                            if (CheckUInt(substr[1], out uint status))
                            {
                                client.CommandReturnEvent?.Invoke(this, new CommandReturnEventArgs(CommandReturnEventArgs.ERR, substr[0], status));
                            }
                            else
                            {
                                Log("Failed to parse error message: {0}", substr[0]);
                            }

                        }
                        else if (substr[0] == "PARSER")
                        {
                            // PARSER is accepted alongside the command names, so that
                            // CommandHandler can report it as a parse error.
                            if (CheckUInt(substr[1], out uint status))
                            {
                                client.CommandReturnEvent?.Invoke(this, new CommandReturnEventArgs(CommandReturnEventArgs.ERR, substr[0], status));
                            }
                            else
                            {
                                Log("Failed to parse error message: {0}", substr[0]);
                            }
                        }
                        else
                        {
                            Log("Invalid command {0} in error message", substr[0]);
                        }
                    }
                    else
                    {
                        Log("Failed to parse error message: {0}", substr[0]);
                    }
                }
                else
                {
                    Log("Expected command name or status code after ERR: {0}", msg);
                }
            }
            else if (Regex.IsMatch(msg, @"^[A-Z]+(\[[0-9]+\]){0,1}\=.*$"))
            {
                // The line matched an upper-case name, an optional [digits] index and '='.
                // Splitting at the first '=' only keeps any later '=' inside the value, so
                // "ABC=x=1" gives ABC and x=1.
                var split = msg.Split(new[] { '=' }, 2);

                if (split.Length == 2)
                {
                    // Any indexed name is longer than 3 characters, the shortest being "A[0]".
                    // Names without an index fall through to the plain event below.
                    if (split[0].Length > 3 && Regex.IsMatch(split[0], @"^[A-Z]+\[[0-9]+\]$"))
                    {
                        var regex_valuename = new Regex(@"^[A-Z]+");
                        var regex_valueindex = new Regex(@"\[[0-9]+\]$");
                        Match match_valuename = regex_valuename.Match(split[0]);
                        Match match_valueindex = regex_valueindex.Match(split[0]);

                        if (match_valuename.Success && match_valueindex.Success)
                        {
                            // The brackets are stripped from the match, turning "[12]" into "12".
                            // TryParse fails only when the digits exceed the uint range.
                            if (uint.TryParse(match_valueindex.Value.Substring(1, match_valueindex.Value.Length - 2), out uint val_index))
                            {
                                // "ABC[3]=5" raises a query reply with name ABC, value text 5,
                                // index 3 and the indexed flag set.
                                client.QueryReturnEvent?.Invoke(this, new QueryReturnEventArgs(match_valuename.Value, split[1], val_index, true));
                            }
                            else
                            {
                                Log("Failed to convert array index: {0} {1}", match_valuename.Value, match_valueindex.Value);
                            }
                        }
                        else
                        {
                            Log("Failed to parse array index: {0}", split[0]);
                        }
                    }
                    else
                    {
                        // "ABC=5" is reported with index 0 and the flag cleared, so a handler
                        // tells index 0 apart from no index by the flag.
                        client.QueryReturnEvent?.Invoke(this, new QueryReturnEventArgs(split[0], split[1], 0, false));
                    }
                }
                else
                {
                    Log("Failed to parse message: '{0}'", msg);
                }
            }
            else
            {
                Log("Invalid message: '{0}'", msg);
            }
        }

        /// <summary>
        /// Only these seven names are accepted after ACK and in two-part ERR lines, and matching is
        /// case-sensitive.
        /// </summary>
        static bool CheckCommandName(string command)
        {
            return command switch
            {
                "ENABLE" => true,
                "DISABLE" => true,
                "RELEASE" => true,
                "RESTART" => true,
                "HOME" => true,
                "GRIP" => true,
                "STORE" => true,
                _ => false,
            };
        }

        /// <summary>
        /// Convert.ToInt32 reads the text with the current culture and returns 0 for a null string,
        /// which counts as success. Bad format or out-of-range text returns false with val set to
        /// 0.
        /// </summary>
        public static bool CheckInt(string str, out int val)
        {
            try
            {
                val = Convert.ToInt32(str);
            }
            catch (FormatException e) // Incorrect format of source.
            {
                Log("Exception parsing signed integer. Input string: {0}\n{1}", str, e.ToString());
                val = 0;
                return false;
            }
            catch (OverflowException e) // Value does not represent a 32-bit signed integer.
            {
                Log("Exception parsing signed integer. Input string: {0}\n{1}", str, e.ToString());
                val = 0;
                return false;
            }

            return true;
        }

        public static bool CheckUInt(string str, out uint val)
        {
            try
            {
                // Negative text such as "-1" raises OverflowException, so the method returns false
                // instead of wrapping the value.
                val = Convert.ToUInt32(str);
            }
            catch (FormatException e) // Incorrect format of source.
            {
                Log("Exception parsing unsigned integer. Input string: {0}\n{1}", str, e.ToString());
                val = 0;
                return false;
            }
            catch (OverflowException e)
            {
                Log("Exception parsing unsigned integer. Input string: {0}\n{1}", str, e.ToString());
                val = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the text as a byte: "0" gives false and "1" to "255" give true. "256" or "-1"
        /// overflow and return false.
        /// </summary>
        public static bool CheckBool(string str, out bool val)
        {
            try
            {
                var v = Convert.ToByte(str);
                if (v == 0)
                {
                    val = false;
                }
                else
                {
                    val = true;
                }
            }
            catch (FormatException e) // Incorrect format of source.
            {
                Log("Exception parsing unsigned integer. Input string: {0}\n{1}", str, e.ToString());
                val = false;
                return false;
            }
            catch (OverflowException e)
            {
                Log("Exception parsing unsigned integer. Input string: {0}\n{1}", str, e.ToString());
                val = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// An instance method because it needs the '.' separator held in format; "1.5" gives 1.5 on
        /// any culture.
        /// </summary>
        public bool CheckFloat(string str, out float val)
        {
            try
            {
                val = Convert.ToSingle(str, format);
            }
            catch (FormatException e) // Incorrect format of source.
            {
                Log("Exception parsing float. Input string: {0}\n{1}", str, e.ToString());
                val = 0.0f;
                return false;
            }
            catch (OverflowException e)
            {
                Log("Exception parsing float. Input string: {0}\n{1}", str, e.ToString());
                val = 0.0f;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only text wrapped in double quotes and strips them, so "\"abc\"" gives abc and
        /// "\"\"" gives an empty string. Unquoted text gives null and false, and no unescaping is
        /// done.
        /// </summary>
        public static bool CheckString(string str, out string val)
        {
            if (str.Length >= 2 && str[0] == '\"' && str[^1] == '\"')
            {
                val = str.Substring(1, str.Length - 2);
                return true;
            }

            val = null;
            return false;
        }

        /// <summary>
        /// Expects a non-empty string, because str[0] is read before any length check. "[]" gives
        /// an empty array and "[0A,FF]" gives bytes 10 and 255. b is ref, so a failed bracket check
        /// leaves the caller's array unchanged.
        /// </summary>
        public static bool CheckByteArray(string str, ref byte[] b)
        {
            if (str[0] == '[' && str[^1] == ']')
            {
                if (str.Length > 2)
                {
                    var split = str.Substring(1, str.Length - 2).Split(',');

                    if (split.Length != 0)
                    {
                        b = new byte[split.Length];
                        for (int i = 0; i < split.Length; ++i)
                        {
                            // Each element is read as hex. byte.Parse throws for an element that
                            // isn't hex or is above FF, so that case leaves the method as an
                            // exception rather than a false return.
                            b[i] = byte.Parse(split[i], NumberStyles.AllowHexSpecifier);
                        }
                        return true;
                    }
                    else
                    {
                        Log("Byte array length is 0");
                        return false;
                    }
                }
                else
                {
                    b = new byte[0];
                    return true;
                }
            }
            else
            {
                Log("Invalid command format");
                return false;
            }
        }

        /// <summary>
        /// Uses the same bracket layout as CheckByteArray, but with decimal elements: "[1,-2]"
        /// gives 1 and -2. A bad element returns false at once without logging, leaving iArr with
        /// the values read so far and zeros after them.
        /// </summary>
        public static bool CheckIntArray(string str, out int[] iArr)
        {
            if (str[0] == '[' && str[^1] == ']')
            {
                if (str.Length > 2)
                {
                    var split = str.Substring(1, str.Length - 2).Split(',');

                    if (split.Length != 0)
                    {
                        iArr = new int[split.Length];
                        for (int i = 0; i < split.Length; ++i)
                        {
                            if (int.TryParse(split[i], out int val))
                            {
                                iArr[i] = val;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    else
                    {
                        Log("Array length is 0");
                        iArr = null;
                        return false;
                    }
                }
                else
                {
                    iArr = new int[0];
                    return true;
                }
            }
            else
            {
                Log("Invalid command format");
                iArr = null;
                return false;
            }
        }

        /// <summary>
        /// The unsigned counterpart of CheckIntArray. "[1,-2]" fails at -2, because uint.TryParse
        /// rejects negative numbers.
        /// </summary>
        public static bool CheckUIntArray(string str, out uint[] uArr)
        {
            if (str[0] == '[' && str[^1] == ']')
            {
                if (str.Length > 2)
                {
                    var split = str.Substring(1, str.Length - 2).Split(',');

                    if (split.Length != 0)
                    {
                        uArr = new uint[split.Length];
                        for (int i = 0; i < split.Length; ++i)
                        {
                            if (uint.TryParse(split[i], out uint val))
                            {
                                uArr[i] = val;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    else
                    {
                        Log("Array length is 0");
                        uArr = null;
                        return false;
                    }
                }
                else
                {
                    uArr = new uint[0];
                    return true;
                }
            }
            else
            {
                Log("Invalid command format");
                uArr = null;
                return false;
            }
        }

        /// <summary>
        /// Elements are read with NumberStyles.Any and the culture below, so "[1.5,2]" gives 1.5
        /// and 2. As in CheckIntArray, a failing element returns false at once.
        /// </summary>
        public static bool CheckFloatArray(string str, out float[] fArr)
        {
            var culture = CultureInfo.GetCultureInfo("en-EN");

            if (str[0] == '[' && str[^1] == ']')
            {
                if (str.Length > 2)
                {
                    var split = str.Substring(1, str.Length - 2).Split(',');

                    if (split.Length != 0)
                    {
                        fArr = new float[split.Length];
                        for (int i = 0; i < split.Length; ++i)
                        {
                            if (float.TryParse(split[i], NumberStyles.Any, culture, out float val))
                            {
                                fArr[i] = val;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    else
                    {
                        Log("Array length is 0");
                        fArr = null;
                        return false;
                    }
                }
                else
                {
                    fArr = new float[0];
                    return true;
                }
            }
            else
            {
                Log("Invalid command format");
                fArr = null;
                return false;
            }
        }

        /// <summary>
        /// Needs the quoted form, for example "[\"a\",\"b\"]". Two characters are cut from each
        /// end, leaving a\",\"b, which is split on "\",\"" into a and b, so commas inside elements
        /// survive. A bare "[]" fails the quote check and returns false.
        /// </summary>
        public static bool CheckStringArray(string str, out string[] sArr)
        {
            if (str[0] == '[' && str[1] == '\"' && str[^2] == '\"' && str[^1] == ']')
            {
                if (str.Length > 2)
                {
                    sArr = str.Substring(2, str.Length - 4).Split(new string[] { "\",\"" }, StringSplitOptions.None);

                    if (sArr.Length != 0)
                    {
                        return true;
                    }
                    else
                    {
                        Log("Array length is 0");
                        sArr = null;
                        return false;
                    }
                }
                else
                {
                    sArr = new string[0];
                    return true;
                }
            }
            else
            {
                Log("Invalid command format");
                sArr = null;
                return false;
            }
        }

        /// <summary>
        /// Split vector, taking into account quotes and brackets
        /// </summary>
        /// <param name="str">Vector string without outer brackets</param>
        /// <returns>List of split vector tokens</returns>
        static List<string> SplitVector(string str)
        {
            var ev = new List<string>();

            var chr = str.ToCharArray();

            var isStr = false;
            var isVec = false;

            var lastStr = 0;

            // Commas split only outside quotes and brackets. 1,"a,b",[2,3] yields 1, "a,b" and
            // [2,3], with quotes and brackets kept in the tokens. Bracket state is on/off rather
            // than a depth, so [[1],2],3 yields [[1], 2] and 3.
            for (int i = 0; i < chr.Length; ++i)
            {
                if (chr[i] == ',' && !isStr && !isVec)
                {
                    ev.Add(str.Substring(lastStr, i - lastStr));
                    lastStr = i + 1;
                }
                else if (chr[i] == '[' && !isStr)
                {
                    isVec = true;
                }
                else if (chr[i] == ']' && !isStr)
                {
                    isVec = false;
                }
                else if (chr[i] == '\"')
                {
                    isStr = !isStr;
                }
            }

            // The text after the last splitting comma is always added, so an empty input still
            // yields one empty token.
            ev.Add(str.Substring(lastStr, chr.Length - lastStr));

            return ev;
        }

        /// <summary>
        /// "[]" gives an empty list and true. Other bracketed text goes through SplitVector, which
        /// always yields at least one token.
        /// </summary>
        public static bool CheckVector(string str, out List<string> strList)
        {
            // Check outer brackets
            if (str[0] == '[' && str[^1] == ']')
            {
                if (str.Length > 2)
                {
                    strList = SplitVector(str.Substring(1, str.Length - 2));
                    if (strList.Count > 0)
                    {
                        return true;
                    }
                    else
                    {
                        Log("Array length is 0");
                        return false;
                    }
                }
                else // Array with 0 length
                {
                    strList = new List<string>();
                }
            }
            else
            {
                Log("Invalid command format");
                strList = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Codes 0 to 30 map to names, and any other code gives "(invalid)". This numbering is
        /// separate from WrStatus: 1 here is E_NOT_AVAILABLE, while WrStatus 1 is E_OVERRUN, so the
        /// two cannot be cast into each other.
        /// </summary>
        static string StatusToStr(uint status)
        {
            return status switch
            {
                0 => "E_SUCCESS",
                1 => "E_NOT_AVAILABLE",
                2 => "E_NO_SENSOR",
                3 => "E_NOT_INITIALIZED",
                4 => "E_ALREADY_RUNNING",
                5 => "E_FEATURE_NOT_SUPPORTED",
                6 => "E_INCONSISTENT_DATA",
                7 => "E_TIMEOUT",
                8 => "E_READ_ERROR",
                9 => "E_WRITE_ERROR",
                10 => "E_INSUFFICIENT_RESOURCES",
                11 => "E_CHECKSUM_ERROR",
                12 => "E_NO_PARAM_EXPECTED",
                13 => "E_NOT_ENOUGH_PARAMS",
                14 => "E_CMD_UNKNOWN",
                15 => "E_CMD_FORMAT_ERROR",
                16 => "E_ACCESS_DENIED",
                17 => "E_ALREADY_OPEN",
                18 => "E_CMD_FAILED",
                19 => "E_CMD_ABORTED",
                20 => "E_INVALID_HANDLE",
                21 => "E_NOT_FOUND",
                22 => "E_NOT_OPEN",
                23 => "E_IO_ERROR",
                24 => "E_INVALID_PARAMETER",
                25 => "E_INDEX_OUT_OF_BOUNDS",
                26 => "E_CMD_PENDING",
                27 => "E_OVERRUN",
                28 => "E_RANGE_ERROR",
                29 => "E_AXIS_BLOCKED",
                30 => "E_FILE_EXISTS",
                _ => "(invalid)",
            };
        }

        /// <summary>
        /// Uses the same numbering as StatusToStr and returns a readable sentence for each code.
        /// Both tables need the same entry when a code is added.
        /// </summary>
        public static string StatusToMsg(uint status)
        {
            return status switch
            {
                0 => "No error",
                1 => "Device, service or data is not available",
                2 => "No sensor connected",
                3 => "The device is not initialized",
                4 => "Service is already running",
                5 => "The asked feature is not supported",
                6 => "One or more dependent parameters mismatch",
                7 => "Timeout error",
                8 => "Error while reading from a device",
                9 => "Error while writing to a device",
                10 => "No memory available",
                11 => "Checksum error",
                12 => "No parameters expected",
                13 => "Not enough parameters",
                14 => "Unknown command",
                15 => "Command format error",
                16 => "Access denied",
                17 => "The interface is already open",
                18 => "Command failed",
                19 => "Command aborted",
                20 => "Invalid handle",
                21 => "Device not found",
                22 => "Device not open",
                23 => "I/O error",
                24 => "Invalid parameter",
                25 => "Index out of bounds",
                26 => "Command pending",
                27 => "Data overrun",
                28 => "Range error",
                29 => "Axis is blocked",
                30 => "File already exists",
                _ => "(invalid)",
            };
        }

        /// <summary>
        /// Casts e straight to CommandReturnEventArgs, so it only suits events raised with that
        /// type, as Parse raises them; any other EventArgs throws InvalidCastException. The log
        /// line is built from the event type and, for ERR, the status name and text, with separate
        /// wording for PARSER errors.
        /// </summary>
        internal void CommandHandler(object? sender, EventArgs e)
        {
            var args = (CommandReturnEventArgs)e;
            if (args.Type == CommandReturnEventArgs.ACK)
            {
                Log("Command {0} acknowledged", args.Command);
            }
            else if (args.Type == CommandReturnEventArgs.FIN)
            {
                Log("Command {0} finished", args.Command);
            }
            else if (args.Type == CommandReturnEventArgs.ERR)
            {
                if (args.Command == "PARSER")
                {
                    Log("Device returned parse error {0}: {1}", StatusToStr(args.Status), StatusToMsg(args.Status));
                }
                else
                {
                    Log("Device returned {1}: {2} on command {0}", args.Command, StatusToStr(args.Status), StatusToMsg(args.Status));
                }
            }
        }

        static void Log(string str, params object[] args)
        {
        }
    }
}
