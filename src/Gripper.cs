/*
 * Maps each gripper operation to a text passed to SendCommand: commands are bare names such as
 * GRIP, and requests are a value's name followed by a question mark. Answers come back as events
 * that the constructor subscribes to. Query replies are decoded with Parser and passed to the
 * matching IViewGripper callback, while acknowledgements and errors become toast messages. No
 * method returns a value, so a caller that needs one must wait for its callback.
 */
using System.Runtime.Versioning;

namespace SerialLinkLib
{
    [SupportedOSPlatform("windows")]
    public class Gripper : Client
    {
        /// <summary>
        /// Kept beside the reference given to the base class because the handlers below call its On
        /// methods directly.
        /// </summary>
        private readonly IViewGripper view;

        public Gripper(IViewGripper view) : base(view)
        {
            this.view = view;

            // Subscribing in the constructor means replies to requests sent right after
            // construction already reach the handlers.
            QueryReturnEvent += QueryReturnEvent_Handler;
            CommandReturnEvent += CommandReturnEvent_Handler;
        }

        // commands
        public void Enable() { SendCommand("ENABLE"); }
        public void Disable() { SendCommand("DISABLE"); }
        public void Release() { SendCommand("RELEASE"); }
        public void Restart() { SendCommand("RESTART"); }
        public void Home() { SendCommand("HOME"); }
        public void Grip() { SendCommand("GRIP"); }
        public void Store() { SendCommand("STORE"); }

        // value requests, each answered through QueryReturnEvent
        public void RequestID() { SendCommand("ID?"); }
        public void RequestSerialNo() { SendCommand("SN?"); }
        public void RequestFirmwareVersion() { SendCommand("FWVER?"); }
        public void RequestFlexgripLicensed() { SendCommand("FLEXGRIPLIC?"); }
        public void RequestFlexgripAddress() { SendCommand("FLEXGRIPADDR?"); }
        public void RequestGrip() { SendCommand("GRIPCFG?"); }
        public void RequestPos() { SendCommand("POS?"); }
        public void RequestControlInterface() { SendCommand("IFACE?"); }
        public void RequestDeviceState() { SendCommand("DEVSTATE?"); }
        public void RequestGripState() { SendCommand("GRIPSTATE?"); }
        public void RequestHomeDir() { SendCommand("HOMEDIR?"); }
        public void RequestDiag() { SendCommand("DIAG?"); }
        public void RequestDevProps() { SendCommand("DEVPROPS?"); }
        public void RequestLogCurrentSession() { SendCommand("LOGSESSION?"); }
        /// <summary>
        /// The index is written into the request, for example LOG[1]? for idx 1; the LOG case below
        /// takes the entry's index from the event, not from the reply value.
        /// </summary>
        public void RequestLogEntry(uint idx) { SendCommand("LOG[" + idx + "]?"); }
        public void RequestCycleTime() { SendCommand("CYCLETIME?"); }
        public void RequestDioState() { SendCommand("DIO?"); }
        public void RequestSetupSteps() { SendCommand("SETUPSTEPS?"); }
        public void RequestSetupProtocol() { SendCommand("SETUPPROTOCOL?"); }
        public void RequestSetupDone() { SendCommand("SETUPDONE?"); }
        public void RequestSetupState() { SendCommand("SETUPSTATE?"); }

        /// <summary>
        /// Dispatches one query reply by its command name; a name without a case, or a reply that
        /// fails any check, produces no callback and no error.
        /// </summary>
        private void QueryReturnEvent_Handler(object? sender, EventArgs e)
        {
            // Every part of a reply is decoded before its callback is called, so a reply that
            // fails to decode calls nothing.
            QueryReturnEventArgs evt_e = (QueryReturnEventArgs)e;
            string val = evt_e.Result;
            List<string> v;
            // Command holds the name without the question mark, so the reply to POS? is handled
            // under "POS".
            switch (evt_e.Command)
            {
                case "ID":
                    if (Parser.CheckString(val, out string id))
                        view.OnIDChanged(id);
                    break;
                case "SN":
                    if (Parser.CheckString(val, out string serialNo))
                        view.OnSerialNoChanged(serialNo);
                    break;
                case "FWVER":
                    // && stops at the first failure, so the element count is confirmed before any
                    // index is read, and the out values are used only when all of them decoded;
                    // ["1.4.2",1,4,2] gives "1.4.2", 1, 4 and 2.
                    if (Parser.CheckVector(val, out v) && v.Count == 4 && Parser.CheckString(v[0], out string fwVer) &&
                        Parser.CheckUInt(v[1], out uint major) && Parser.CheckUInt(v[2], out uint minor1) && Parser.CheckUInt(v[3], out uint minor2))
                        view.OnFirmwareVersionChanged(fwVer, major, minor1, minor2);
                    break;
                case "FLEXGRIPLIC":
                    if (Parser.CheckBool(val, out bool licensed))
                        view.OnFlexgripLicensedChanged(licensed);
                    break;
                case "FLEXGRIPADDR":
                    if (Parser.CheckUInt(val, out uint address))
                        view.OnFlexgripAddressChanged(address);
                    break;
                case "GRIPCFG":
                    // A three-element vector such as [2.5,30.0,80] gives limits 2.5 and 30 and
                    // force factor 80; a vector of any other length is ignored.
                    if (Parser.CheckVector(val, out v) && v.Count == 3 && parser.CheckFloat(v[0], out float noPartLimit) &&
                        parser.CheckFloat(v[1], out float releaseLimit) && Parser.CheckUInt(v[2], out uint forceFactor))
                        view.OnGripChanged(noPartLimit, releaseLimit, forceFactor);
                    break;
                case "POS":
                    if (parser.CheckFloat(val, out float position))
                        view.OnPosChanged(position);
                    break;
                case "IFACE":
                    if (Parser.CheckInt(val, out int iFace))
                        view.OnControlInterfaceChanged(iFace);
                    break;
                case "DEVSTATE":
                    if (Parser.CheckUInt(val, out uint devstate))
                        view.OnDeviceStateChanged(devstate);
                    break;
                case "GRIPSTATE":
                    if (Parser.CheckUInt(val, out uint gripstate))
                        view.OnGripStateChanged(gripstate);
                    break;
                case "HOMEDIR":
                    if (Parser.CheckBool(val, out bool invertDirection))
                        view.OnHomeDirChanged(invertDirection);
                    break;
                case "DIAG":
                    // All seven fields must decode; a shorter reply such as [35.5,24.1] fails the
                    // count check, which the GripperTests case for undecodable replies relies on.
                    if (Parser.CheckVector(val, out v) && v.Count == 7 && parser.CheckFloat(v[0], out float temperature) &&
                        parser.CheckFloat(v[1], out float vDrive) && Parser.CheckUInt(v[2], out uint cycleCount) &&
                        Parser.CheckBool(v[3], out bool tempWarn) && Parser.CheckBool(v[4], out bool tempErr) &&
                        Parser.CheckBool(v[5], out bool serviceReq) && Parser.CheckUInt(v[6], out uint diagCode))
                        view.OnDiagChanged(temperature, vDrive, cycleCount, tempWarn, tempErr, serviceReq, diagCode);
                    break;
                case "DEVPROPS":
                    if (Parser.CheckVector(val, out v) && v.Count == 6 && Parser.CheckString(v[0], out string deviceName) &&
                        Parser.CheckString(v[1], out string deviceSize) && Parser.CheckString(v[2], out string partNumber) &&
                        parser.CheckFloat(v[3], out float hubSize) && parser.CheckFloat(v[4], out float minForce) &&
                        parser.CheckFloat(v[5], out float maxForce))
                        view.OnDevPropsChanged(deviceName, deviceSize, partNumber, hubSize, minForce, maxForce);
                    break;
                case "LOGSESSION":
                    if (Parser.CheckUInt(val, out uint sessionId))
                        view.OnLogCurrentSessionChanged(sessionId);
                    break;
                case "LOG":
                    // An entry whose index is not valid is dropped; the callback reports the
                    // event's index, so a reply to LOG[1]? arrives as entry 1.
                    if (evt_e.IndexValid && Parser.CheckVector(val, out v) && v.Count == 4 && Parser.CheckUInt(v[0], out uint entrySession) &&
                        Parser.CheckUInt(v[1], out uint timestamp) && Parser.CheckUInt(v[2], out uint severity) &&
                        Parser.CheckString(v[3], out string msg))
                        view.OnLogEntryChanged(evt_e.Index, entrySession, timestamp, severity, msg);
                    break;
                case "CYCLETIME":
                    // Cycle time arrives as a plain array of unsigned values and needs exactly
                    // two, grip time first and then release time, as in [250,180].
                    if (Parser.CheckUIntArray(val, out uint[] cycleTime) && cycleTime.Length == 2)
                        view.OnCycleTimeChanged(cycleTime[0], cycleTime[1]);
                    break;
                case "DIO":
                    if (Parser.CheckVector(val, out v) && v.Count == 5 && Parser.CheckBool(v[0], out bool active) &&
                        Parser.CheckBool(v[1], out bool in0) && Parser.CheckBool(v[2], out bool in1) &&
                        Parser.CheckBool(v[3], out bool out0) && Parser.CheckBool(v[4], out bool out1))
                        view.OnDioStateChanged(active, in0, in1, out0, out1);
                    break;
                case "SETUPSTEPS":
                    // The view is reset before the steps are added, so it holds just the latest
                    // list; an empty array gives a reset and no steps.
                    if (Parser.CheckStringArray(val, out string[] steps))
                    {
                        view.OnResetSetupStepsChanged();
                        foreach (string step in steps)
                            view.OnAddSetupStepChanged(step);
                    }
                    break;
                case "SETUPPROTOCOL":
                    // Unlike the steps, the protocol lines are sent first, and the reload notice
                    // comes last, after every line has been delivered.
                    if (Parser.CheckStringArray(val, out string[] protocol))
                    {
                        foreach (string line in protocol)
                            view.OnSetupProtocolChanged(line);
                        view.OnSetupProtocolReloadedChanged();
                    }
                    break;
                case "SETUPDONE":
                    if (Parser.CheckVector(val, out v) && v.Count == 2 && Parser.CheckBool(v[0], out bool done) &&
                        Parser.CheckUInt(v[1], out uint status))
                        view.OnSetupDoneChanged(done, status);
                    break;
                case "SETUPSTATE":
                    // The cast to WrStatus does not check that the value names a member, so an
                    // unknown first element reaches the view as an unnamed value; [0,2,5,1,3]
                    // gives E_SUCCESS, step 2 of 5, setup 1 of 3.
                    if (Parser.CheckUIntArray(val, out uint[] state) && state.Length == 5)
                        view.OnSetupStateChanged((WrStatus)state[0], state[1], state[2], state[3], state[4]);
                    break;
            }
        }

        /// <summary>
        /// Turns command outcomes into toast messages; return types other than ACK and ERR are
        /// ignored.
        /// </summary>
        private void CommandReturnEvent_Handler(object? sender, EventArgs e)
        {
            CommandReturnEventArgs evt_e = (CommandReturnEventArgs)e;
            if (evt_e.Type == CommandReturnEventArgs.ACK)
            {
                // The toast for an acknowledged command is just its name, such as ENABLE.
                view.OnToastStartChanged(evt_e.Command);
            }
            // Parser raises every ERR line whole first; only the event after it names the command
            // (or PARSER) and the status.
            else if (evt_e.Type == CommandReturnEventArgs.ERR && !evt_e.Command.StartsWith("ERR "))
            {
                // Parser turns the status into text, so a refused GRIP shows as "GRIP: The device
                // is not initialized" in GripperTests.
                view.OnToastStartChanged(evt_e.Command + ": " + Parser.StatusToMsg(evt_e.Status));
            }
        }
    }
}
