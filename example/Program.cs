/*
 * Runs a Gripper from top-level statements with ConsoleView as its IViewGripper, so every reply
 * reaches the console through a view callback rather than as a return value. Connect does not
 * report success itself, so the program polls the flag that ConsoleView keeps from SetConnected.
 * After that, the requests and commands are sent one after another without waiting for answers.
 * The exit code is 1 when no port is known or the identity is not confirmed in time, and 0 after a
 * normal run.
 */
using SerialLinkLib;

// Finds the gripper's port (or takes it as the first argument), connects, requests every value,
// runs a few commands and disconnects, printing each callback of the view on one line.
var view = new ConsoleView();
// A using declaration disposes the gripper when the program ends, on the early returns as well.
using var gripper = new Gripper(view);

// A port given as the first argument skips discovery; with no argument and no port found,
// FirstOrDefault yields null, which the check below reports.
string? port = args.Length > 0 ? args[0] : gripper.GetPorts().FirstOrDefault();
if (port == null)
{
    Console.WriteLine("No gripper found");
    return 1;
}
Console.WriteLine("Port: " + port);

gripper.Connect(port);
// Up to 50 polls of 100 ms, so about five seconds, ending as soon as the view has been told the
// device is connected.
for (int i = 0; i < 50 && !view.GetConnected(); ++i) Thread.Sleep(100);
// Still unconnected after the wait means no confirmation arrived, for example because the device
// reported another identity.
if (!view.GetConnected())
{
    Console.WriteLine("The device on " + port + " did not confirm its identity");
    return 1;
}

// Each Request method only sends its line; the value is printed later by the matching ConsoleView
// callback.
gripper.RequestID();
gripper.RequestSerialNo();
gripper.RequestFirmwareVersion();
gripper.RequestFlexgripLicensed();
gripper.RequestFlexgripAddress();
gripper.RequestGrip();
gripper.RequestPos();
gripper.RequestControlInterface();
gripper.RequestDeviceState();
gripper.RequestGripState();
gripper.RequestHomeDir();
gripper.RequestDiag();
gripper.RequestDevProps();
gripper.RequestLogCurrentSession();
// Entries 0 and 1 of the device log, sent as LOG[0]? and LOG[1]?.
gripper.RequestLogEntry(0);
gripper.RequestLogEntry(1);
gripper.RequestCycleTime();
gripper.RequestDioState();
gripper.RequestSetupSteps();
gripper.RequestSetupProtocol();
gripper.RequestSetupDone();
gripper.RequestSetupState();

// Enable comes first because a disabled device refuses GRIP with an error, which would only print
// as a toast line.
gripper.Enable();
gripper.Grip();
// Reading the position after Grip and again after Release shows where each command left the
// gripper.
gripper.RequestPos();
gripper.Release();
gripper.RequestPos();

// The pause gives the replies to the requests above time to arrive and print before Disconnect
// closes the link.
Thread.Sleep(1000);
gripper.Disconnect();
return 0;

/// <summary>
/// Each callback prints one line; nothing is stored except the connected flag.
/// </summary>
class ConsoleView : IViewGripper
{
    /// <summary>
    /// Volatile because SetConnected runs on a thread other than the one that polls GetConnected in
    /// the wait loop, and the loop must see the new value.
    /// </summary>
    private volatile bool connected;

    /// <summary>
    /// str is a composite format string, so any braces in it must refer to entries of args.
    /// </summary>
    public void Log(string str, params object[] args) => Console.WriteLine("Log: " + string.Format(str, args));
    public void SetConnected(bool state) { connected = state; Console.WriteLine($"SetConnected: {state}"); }
    public bool GetConnected() => connected;

    public void OnIDChanged(string id) => Console.WriteLine($"ID: {id}");
    public void OnSerialNoChanged(string serialNo) => Console.WriteLine($"Serial no: {serialNo}");
    public void OnFirmwareVersionChanged(string fwVer, uint versionMajor, uint versionMinor1, uint versionMinor2) =>
        Console.WriteLine($"Firmware: {fwVer} ({versionMajor}.{versionMinor1}.{versionMinor2})");
    public void OnFlexgripLicensedChanged(bool licensed) => Console.WriteLine($"Flexgrip licensed: {licensed}");
    public void OnFlexgripAddressChanged(uint address) => Console.WriteLine($"Flexgrip address: {address}");
    public void OnGripChanged(float noPartLimit, float releaseLimit, uint forceFactor) =>
        Console.WriteLine($"Grip: no part limit {noPartLimit}, release limit {releaseLimit}, force factor {forceFactor}");
    public void OnPosChanged(float position) => Console.WriteLine($"Position: {position}");
    public void OnControlInterfaceChanged(int iFace) => Console.WriteLine($"Control interface: {iFace}");
    public void OnDeviceStateChanged(uint devstate) => Console.WriteLine($"Device state: {devstate}");
    public void OnGripStateChanged(uint gripstate) => Console.WriteLine($"Grip state: {gripstate}");
    public void OnHomeDirChanged(bool invertDirection) => Console.WriteLine($"Home direction inverted: {invertDirection}");
    public void OnDiagChanged(float temperature, float vDrive, uint cycleCount, bool tempWarn, bool tempErr, bool serviceReq, uint diagCode) =>
        Console.WriteLine($"Diag: {temperature} °C, {vDrive} V, {cycleCount} cycles, temp warning {tempWarn}, temp error {tempErr}, service {serviceReq}, code {diagCode}");
    public void OnDevPropsChanged(string deviceName, string deviceSize, string partNumber, float hubSize, float minForce, float maxForce) =>
        Console.WriteLine($"Device: {deviceName}, size {deviceSize}, part {partNumber}, hub {hubSize}, force {minForce} to {maxForce}");
    public void OnLogCurrentSessionChanged(uint sessionId) => Console.WriteLine($"Log session: {sessionId}");
    public void OnLogEntryChanged(uint idx, uint sessionId, uint timestamp, uint severity, string msg) =>
        Console.WriteLine($"Log entry {idx}: session {sessionId}, time {timestamp}, severity {severity}: {msg}");
    public void OnCycleTimeChanged(uint gripTimeMs, uint releaseTimeMs) => Console.WriteLine($"Cycle time: grip {gripTimeMs} ms, release {releaseTimeMs} ms");
    public void OnDioStateChanged(bool active, bool in0, bool in1, bool out0, bool out1) =>
        Console.WriteLine($"DIO: active {active}, in {in0} {in1}, out {out0} {out1}");
    public void OnResetSetupStepsChanged() => Console.WriteLine("Setup steps reset");
    public void OnAddSetupStepChanged(string step) => Console.WriteLine($"Setup step: {step}");
    public void OnSetupProtocolChanged(string val) => Console.WriteLine($"Setup protocol: {val}");
    public void OnSetupDoneChanged(bool done, uint status) => Console.WriteLine($"Setup done: {done}, status {status}");
    public void OnSetupProtocolReloadedChanged() => Console.WriteLine("Setup protocol reloaded");
    /// <summary>
    /// statusCode prints by its enum member name, so a status of 0 shows as E_SUCCESS, as the tests
    /// expect.
    /// </summary>
    public void OnSetupStateChanged(WrStatus statusCode, uint stepCounter, uint stepTotal, uint setupCounter, uint setupTotal) =>
        Console.WriteLine($"Setup state: {statusCode}, step {stepCounter} of {stepTotal}, setup {setupCounter} of {setupTotal}");
    public void OnToastStartChanged(string commandReturn) => Console.WriteLine($"Toast: {commandReturn}");
}
