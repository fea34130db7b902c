using System.Text;
using Xunit;

namespace MiriTra
{
    public class ConfigTests
    {
        [Fact]
        public void LoadsDefinitionsAndBuildsAFrame()
        {
            Config.Load(System.IO.Path.Combine(Rig.Dir, "Supply.xml"));
            Assert.True(Config.initialized);
            byte[] buf = new byte[128];
            int len = Comms.BuildCommand(Config.commands["SetKV"], new[] { "2048" }, buf, Config.serialFormat);
            // STX "14,2048," checksum ETX: the checksum negates the sum between STX and ETX into 0x40-0x7F.
            int sum = 0;
            foreach (char c in "14,2048,") sum += c;
            Assert.Equal(11, len);
            Assert.Equal("\u000214,2048,", Encoding.ASCII.GetString(buf, 0, 9));
            Assert.Equal((256 - sum) & 0x7F | 0x40, buf[9]);
            Assert.Equal(3, buf[10]);
        }
    }
}
