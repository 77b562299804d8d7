/*
 * Checks the connection life cycle of Gripper against a GripperDevice on a pty pair: port
 * discovery, identity confirmation, a bad port name, and whether Disconnect and Dispose free the
 * port. Each test builds its own device and RecordingView and asserts on the recorded call
 * strings. It uses WaitFor because replies arrive asynchronously.
 */
using SerialLinkLib.Stubs;

namespace SerialLinkLib.Tests
{
    public class ClientTests
    {
        [Fact]
        public void GetPorts_ReturnsOnlyTheGrippersPort()
        {
            string entities = Path.GetTempFileName();
            // This caption also ends in a parenthesized path, so the caption alone cannot keep
            // this entry out of GetPorts.
            File.WriteAllText(entities, "USB\\VID_1234&PID_0001\\77\tOther USB serial device (/dev/ttyUSB7)\n");
            // The variable must be set before the device is built, since GripperDevice appends its
            // own entry to that file only when the variable is present at construction.
            Environment.SetEnvironmentVariable("WMI_PNP_ENTITIES", entities);
            try
            {
                using var device = new GripperDevice();
                var (view, _) = RecordingView.Create();

                Assert.Equal([device.PortName], new Gripper(view).GetPorts());
            }
            finally
            {
                // Clearing the variable in finally keeps GripperDevice instances created later in
                // this process from appending to a deleted file.
                Environment.SetEnvironmentVariable("WMI_PNP_ENTITIES", null);
                File.Delete(entities);
            }
        }

        [Fact]
        public void Connect_ConfirmsIdentityOnce()
        {
            using var device = new GripperDevice();
            var (view, record) = RecordingView.Create();
            using var gripper = new Gripper(view);

            gripper.Connect(device.PortName);

            Assert.True(record.WaitFor($"OnIDChanged({GripperDevice.DefaultIdentity})", 2));
            // Assert.Single with a value fails on zero and on two or more SetConnected(True)
            // entries, so a repeated confirmation fails the test.
            Assert.Single(record.Calls, "SetConnected(True)");
        }

        [Fact]
        public void Connect_OtherIdentity_StaysUnconnected()
        {
            using var device = new GripperDevice("OTHER-DEVICE");
            var (view, record) = RecordingView.Create();
            using var gripper = new Gripper(view);

            gripper.Connect(device.PortName);
            Assert.True(record.WaitFor("OnIDChanged(OTHER-DEVICE)", 2));
            // These requests are sent while the identity is still unconfirmed.
            gripper.RequestSerialNo();
            gripper.RequestID();

            Thread.Sleep(500);
            Assert.DoesNotContain("SetConnected(True)", record.Calls);
            // Two On calls is the number that GripperTests skips after connecting, so the two
            // requests above must have added no callback.
            Assert.Equal(2, record.Calls.Count(c => c.StartsWith("On")));
        }

        [Fact]
        public void Connect_BadPortThrows_ThenRetryWorks()
        {
            using var device = new GripperDevice();
            var (view, record) = RecordingView.Create();
            using var gripper = new Gripper(view);

            // An empty port name must throw an ArgumentException or a subclass, and the failed
            // attempt must leave the gripper usable for the Connect that follows.
            Assert.ThrowsAny<ArgumentException>(() => gripper.Connect(""));
            gripper.Connect(device.PortName);

            Assert.True(record.WaitFor("SetConnected(True)"));
        }

        [Fact]
        public void Disconnect_TellsTheView()
        {
            using var device = new GripperDevice();
            var (view, record) = RecordingView.Create();
            using var gripper = new Gripper(view);
            gripper.Connect(device.PortName);
            Assert.True(record.WaitFor("SetConnected(True)"));

            gripper.Disconnect();

            // Last rather than Single, since the record also holds the earlier SetConnected(True).
            Assert.Equal("SetConnected(False)", record.Calls.Last(c => c.StartsWith("SetConnected")));
        }

        [Fact]
        public void Disconnect_OtherIdentity_ReleasesThePortForAReconnect()
        {
            using var device = new GripperDevice("OTHER-DEVICE");
            var (view, record) = RecordingView.Create();
            using var gripper = new Gripper(view);
            gripper.Connect(device.PortName);
            Assert.True(record.WaitFor("OnIDChanged(OTHER-DEVICE)", 2));

            gripper.Disconnect();
            // Reconnects on the same port; the wait below passes only if further ID replies arrive
            // after Disconnect.
            gripper.Connect(device.PortName);

            Assert.True(record.WaitFor("OnIDChanged(OTHER-DEVICE)", 4));
        }

        [Fact]
        public void Dispose_ReleasesThePortForTheNextClient()
        {
            using var device = new GripperDevice();
            var (firstView, firstRecord) = RecordingView.Create();
            var first = new Gripper(firstView);
            first.Connect(device.PortName);
            Assert.True(firstRecord.WaitFor("SetConnected(True)"));

            // Disposed explicitly, not with using, so the second client connects while the device
            // is still running.
            first.Dispose();
            var (view, record) = RecordingView.Create();
            using var gripper = new Gripper(view);
            gripper.Connect(device.PortName);

            Assert.True(record.WaitFor("SetConnected(True)"));
        }
    }
}
