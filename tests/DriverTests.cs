/*
 * Checks driver handling through the Host helper: a driver file loads and frees, a path that steps
 * out of the folder or names no file is refused, and the log switch starts and stops writing. Each
 * test builds its own Host, which writes an empty scene and sends the init message before any
 * command.
 */
using System.IO;
using Xunit;
using R = RALVITEC.RALVITECConnection;

namespace RALVITEC.Tests
{
    public class DriverTests
    {
        [Fact]
        public void DriverLoadsFromDriversFolderAndFrees()
        {
            Host host = new Host();
            Assert.True(host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "Simulator.dll"));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_SENSOR_CREATE));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_DRIVER_FREE));
            // Once the driver is freed, the plug-in gives no answer block at all, so Command
            // returns null rather than a block holding false.
            Assert.Null(host.Command(R.MSG_RALVITEC_SENSOR_CREATE));
        }

        [Fact]
        public void DriverOutsideDriversFolderIsRefused()
        {
            Host host = new Host();
            // The driver does exist in the test folder, so the refusal below comes from the
            // relative path, not from a missing file.
            Assert.True(File.Exists(Path.Combine(Host.Folder, "Simulator.dll")));
            Assert.False(host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "../Simulator.dll"));
        }

        [Fact]
        public void MissingDriverFileIsRefused()
        {
            Host host = new Host();
            Assert.False(host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "Missing.dll"));
            // A refusal must also leave at least one EVENT_MESSAGE text for the user.
            Assert.NotEmpty(host.Texts());
        }

        [Fact]
        public void LogFileOnWritesTheSdkLogAndOffStopsIt()
        {
            Host host = new Host();
            string log = Path.Combine(Path.GetTempPath(), "TPSDK", "TPSDK.log");
            // Deleting the log first means the Contains check can only pass on text written after
            // logging was switched on.
            File.Delete(log);
            Assert.True(host.CommandOk(R.MSG_RALVITEC_LOGFILE, true));
            host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "Simulator.dll");
            Assert.Contains("Simulator", File.ReadAllText(log));
            Assert.True(host.CommandOk(R.MSG_RALVITEC_LOGFILE, false));
            File.Delete(log);
            // A second load after logging is off would recreate the deleted file if writing had
            // not stopped.
            host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "Simulator.dll");
            Assert.False(File.Exists(log));
        }
    }
}
