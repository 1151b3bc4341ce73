using Xunit;

namespace Launcher.Tests
{
    public class FingerPrintTests
    {
        [Fact]
        public void HardwareKeyIsStableAndHMacDiffers()
        {
            string lKey = FingerPrint.Get(false);

            Assert.Equal(lKey, FingerPrint.Get(false));
            Assert.Equal(FingerPrint.Get(true), FingerPrint.Get(true));
            Assert.NotEqual(lKey, FingerPrint.Get(true));
            Assert.Equal(lKey, Utils.GetHardwareKey(false));
        }
    }
}
