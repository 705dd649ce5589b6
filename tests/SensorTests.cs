using System.Linq;
using Xunit;
using R = RALVITEC.RALVITECConnection;

namespace RALVITEC.Tests
{
    public class SensorTests
    {
        private const string Scene = "instrument SX12 SX12-Sim 37110042 S2.1.8\npower 87\n";

        [Fact]
        public void SensorInfoReportsTheInstrument()
        {
            Host host = Host.Connected(Scene);
            RALVITECMessageBlockRead result = host.Command(R.MSG_RALVITEC_SENSOR_INFO);
            bool ok, power;
            string model, name, serial, firmware;
            Assert.True(result.BooleanGet(out ok) && ok);
            result.StringGet(out model);
            result.StringGet(out name);
            result.StringGet(out serial);
            result.StringGet(out firmware);
            result.BooleanGet(out power);
            Assert.Equal(new[] { "SX12-Sim", "SX12", "37110042", "S2.1.8" }, new[] { model, name, serial, firmware });
            Assert.True(power);
        }
    }
}
