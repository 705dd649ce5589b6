using Xunit;
using R = RALVITEC.RALVITECConnection;

namespace RALVITEC.Tests
{
    public class DriverTests
    {
        [Fact]
        public void DriverOutsideDriversFolderIsRefused()
        {
            Host host = new Host();
            Assert.False(host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "../Simulator.dll"));
        }

        [Fact]
        public void MissingDriverFileIsRefused()
        {
            Host host = new Host();
            Assert.False(host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "Missing.dll"));
        }
    }
}
