/*
 * Declares the callbacks a gripper view receives when device values change, on top of IViewClient,
 * plus the WrStatus codes that one of them carries. Each callback takes the new values as
 * arguments and returns nothing, so the caller pushes data into the view. Most callbacks report
 * one value group, such as diagnostics, device properties, logging, cycle times, digital I/O or
 * setup steps.
 */
namespace SerialLinkLib
{
    /// <summary>
    /// Extends IViewClient, so an implementer must also provide that interface's members.
    /// </summary>
    public interface IViewGripper : IViewClient
    {
        void OnIDChanged(string id);

        void OnSerialNoChanged(string serialNo);

        /// <summary>
        /// The firmware version arrives both as text and as three separate numeric parts.
        /// </summary>
        void OnFirmwareVersionChanged(string fwVer, uint versionMajor, uint versionMinor1, uint versionMinor2);

        void OnFlexgripLicensedChanged(bool licensed);

        void OnFlexgripAddressChanged(uint address);

        void OnGripChanged(float noPartLimit, float releaseLimit, uint forceFactor);

        void OnPosChanged(float position);

        void OnControlInterfaceChanged(int iFace);

        void OnDeviceStateChanged(uint devstate);

        void OnGripStateChanged(uint gripstate);

        void OnHomeDirChanged(bool invertDirection);

        // diag
        void OnDiagChanged(float temperature, float vDrive, uint cycleCount, bool tempWarn, bool tempErr, bool serviceReq, uint diagCode);

        // device properties
        void OnDevPropsChanged(string deviceName, string deviceSize, string partNumber, float hubSize, float minForce, float maxForce);

        // logging
        void OnLogCurrentSessionChanged(uint sessionId);

        /// <summary>
        /// Log entry event
        /// </summary>
        /// <param name="idx">Message index</param>
        /// <param name="sessionId">Session where this log entry was generated</param>
        /// <param name="timestamp">Time the log entry was generated</param>
        /// <param name="severity">Message severity (0 = information, 1 = warning, 2 = error)</param>
        /// <param name="msg">The message itself</param>
        void OnLogEntryChanged(uint idx, uint sessionId, uint timestamp, uint severity, string msg);

        // cycles
        void OnCycleTimeChanged(uint gripTimeMs, uint releaseTimeMs);

        // dio
        void OnDioStateChanged(bool active, bool in0, bool in1, bool out0, bool out1);

        // setup steps
        void OnResetSetupStepsChanged();

        void OnAddSetupStepChanged(string step);

        void OnSetupProtocolChanged(string val);

        void OnSetupDoneChanged(bool done, uint status);

        void OnSetupProtocolReloadedChanged();

        /// <summary>
        /// statusCode is typed as WrStatus, so its numbers follow that enum and not the status
        /// tables in Parser.
        /// </summary>
        void OnSetupStateChanged(WrStatus statusCode, uint stepCounter, uint stepTotal, uint setupCounter, uint setupTotal);

        void OnToastStartChanged(string commandReturn);
    };

    /// <summary>
    /// Members take consecutive values from 0, so E_OVERRUN is 1 and E_PENDING is 27. Inserting or
    /// reordering a member renumbers every member after it.
    /// </summary>
    public enum WrStatus
    {
        E_SUCCESS = 0,
        E_OVERRUN,
        E_RANGE_ERROR,
        E_NOT_AVAILABLE,
        E_NOT_INITIALIZED,
        E_TIMEOUT,
        E_INSUFFICIENT_RESOURCES,
        E_CHECKSUM_ERROR,
        E_ACCESS_DENIED,
        E_INVALID_HANDLE,
        E_INVALID_PARAMETER,
        E_INDEX_OUT_OF_BOUNDS,
        E_IO_ERROR,
        E_READ_ERROR,
        E_WRITE_ERROR,
        E_NOT_FOUND,
        E_NOT_OPEN,
        E_EXISTS,
        E_NO_COMM,
        E_STATE_CONFLICT,
        E_NOT_SUPPORTED,
        E_INCONSISTENT_DATA,
        E_CMD_SYNTAX,
        E_CMD_UNKNOWN,
        E_CMD_ABORTED,
        E_CMD_FAILED,
        E_AXIS_BLOCKED,
        E_PENDING
    }
}
