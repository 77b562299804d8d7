/*
 * Drives a connected Gripper through GripperDevice and checks which view callbacks the replies
 * produce and in what order. xUnit builds a new instance for each test, so every test gets a fresh
 * device with its default values and a connection confirmed by the constructor. Dispose then
 * closes both. The expected lists skip the first two On calls, which come before the test's own
 * requests.
 */
using SerialLinkLib.Stubs;

namespace SerialLinkLib.Tests
{
    public class GripperTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the device exists when
        /// Connect uses its PortName.
        /// </summary>
        private readonly GripperDevice device = new();
        private readonly Gripper gripper;
        private readonly RecordingView record;

        public GripperTests()
        {
            (IViewGripper view, record) = RecordingView.Create();
            gripper = new Gripper(view);
            gripper.Connect(device.PortName);
            Assert.True(record.WaitFor("SetConnected(True)"));
        }

        public void Dispose()
        {
            // The client is disposed before the device, so its port is closed while the device's
            // end still exists.
            gripper.Dispose();
            device.Dispose();
        }

        [Fact]
        public void RequestEveryValue_CallsEachCallbackWithTheDevicesValues()
        {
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
            gripper.RequestLogEntry(1);
            gripper.RequestCycleTime();
            gripper.RequestDioState();
            gripper.RequestSetupSteps();
            gripper.RequestSetupProtocol();
            gripper.RequestSetupDone();
            gripper.RequestSetupState();

            // Waiting for the reply to the last request is enough because the device answers lines
            // one at a time, in the order sent. Values appear as decoded, so 30.0 shows as 30 and
            // the flag 1 as True.
            Assert.True(record.WaitFor("OnSetupStateChanged(E_SUCCESS,2,5,1,3)"));
            Assert.Equal(
            [
                $"OnIDChanged({GripperDevice.DefaultIdentity})",
                "OnSerialNoChanged(000123)",
                "OnFirmwareVersionChanged(1.4.2,1,4,2)",
                "OnFlexgripLicensedChanged(True)",
                "OnFlexgripAddressChanged(12)",
                "OnGripChanged(2.5,30,80)",
                "OnPosChanged(40)",
                "OnControlInterfaceChanged(1)",
                "OnDeviceStateChanged(0)",
                "OnGripStateChanged(1)",
                "OnHomeDirChanged(False)",
                "OnDiagChanged(35.5,24.1,1200,False,False,True,0)",
                "OnDevPropsChanged(Gripper,L,PN-1001,40,10,140)",
                "OnLogCurrentSessionChanged(7)",
                "OnLogEntryChanged(1,7,123456,1,Temperature warning)",
                "OnCycleTimeChanged(250,180)",
                "OnDioStateChanged(True,False,True,False,False)",
                "OnResetSetupStepsChanged()",
                "OnAddSetupStepChanged(Home)",
                "OnAddSetupStepChanged(Grip part)",
                "OnAddSetupStepChanged(Release part)",
                "OnSetupProtocolChanged(line 1)",
                "OnSetupProtocolChanged(line 2)",
                "OnSetupProtocolReloadedChanged()",
                "OnSetupDoneChanged(True,0)",
                "OnSetupStateChanged(E_SUCCESS,2,5,1,3)",
            ], record.Calls.Where(c => c.StartsWith("On")).Skip(2));
        }

        [Fact]
        public void Commands_AreRefusedWhileDisabled_ThenMoveTheGripper()
        {
            // While DEVSTATE is 0, the device answers GRIP with an error, which the view receives
            // as a single toast naming the command.
            gripper.Grip();
            Assert.True(record.WaitFor("OnToastStartChanged(GRIP: The device is not initialized)"));

            // After ENABLE, GRIP sets the device's position to 12.5 and its grip state to 2, which
            // the two requests then read back.
            gripper.Enable();
            gripper.Grip();
            gripper.RequestPos();
            gripper.RequestGripState();

            Assert.True(record.WaitFor("OnGripStateChanged(2)"));
            Assert.Equal(
            [
                "OnToastStartChanged(GRIP: The device is not initialized)",
                "OnToastStartChanged(ENABLE)",
                "OnToastStartChanged(GRIP)",
                "OnPosChanged(12.5)",
                "OnGripStateChanged(2)",
            ], record.Calls.Where(c => c.StartsWith("On")).Skip(2));
        }

        [Fact]
        public void ReplyThatDoesNotDecode_CallsNothing()
        {
            // These are the values the device will send: abc is not a float, and a two-element
            // DIAG vector fails the count of seven.
            device.Values["POS"] = "abc";
            device.Values["DIAG"] = "[35.5,24.1]";

            gripper.RequestPos();
            gripper.RequestDiag();
            // The grip-state request goes last as a marker: once its callback is recorded, the
            // replies to the two earlier requests have been handled too.
            gripper.RequestGripState();

            Assert.True(record.WaitFor("OnGripStateChanged(1)"));
            Assert.DoesNotContain(record.Calls, c => c.StartsWith("OnPosChanged") || c.StartsWith("OnDiagChanged"));
        }
    }
}
