using CbFlt;
using NUnit.Framework;

namespace Tests
{
    public class CbFltTests
    {
        [Test]
        public void LargeIntegerSharesQuadPartWithItsHalves()
        {
            var value = new CBFLT_LARGE_INTEGER { QuadPart = -1 };
            Assert.AreEqual(-1, value.HighPart);
            Assert.AreEqual(0xFFFFFFFFu, value.LowPart);
            value = new CBFLT_LARGE_INTEGER { QuadPart = 0x0000000100000002 };
            Assert.AreEqual(1, value.HighPart);
            Assert.AreEqual(2u, value.LowPart);
        }
    }
}
