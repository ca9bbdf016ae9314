/*
 * Unit tests that fix the behaviour of the static Common helpers with fixed inputs. They cover CRC
 * framing and hex parsing, big-endian float decoding, and the sign-and-15-bit calibration encoding
 * in both directions.
 */
using System;
using Xunit;
using 卡轨式温湿度上位机;

namespace TalleRel.Tests
{
    public class CommonTests
    {
        [Fact]
        public void 命令帧加CRC_非十六进制得空数组()
        {
            // The appended C4 0B is the two-byte CRC of the six command bytes. A pair such as XY
            // that is not hex gives an empty array instead of an exception.
            Assert.Equal("01 03 00 00 00 02 C4 0B", Common.bucrc("01 03 00 00 00 02"));
            Assert.Empty(Common.HextoByte("01 XY"));
        }

        [Fact]
        public void 回复解析_大端浮点与长度错误()
        {
            // 0x41C80000 read big-endian is the IEEE 754 single 25.0. Three bytes instead of four
            // give float.MinValue as the error result.
            Assert.Equal(25f, Common.HexToFloat("41 C8 00 00"));
            Assert.Equal(float.MinValue, Common.HexToFloat("41 C8 00"));
        }

        [Fact]
        public void 校准值_符号位往返()
        {
            // The top bit of the first byte is the sign and the other 15 bits hold the magnitude,
            // so -5 becomes 0x80 0x05.
            byte[] bytes = Common.StringTo2Bytes("-5");
            Assert.Equal(new byte[] { 0x80, 0x05 }, bytes);
            Assert.Equal(-5, Common.BytesToSigned15Bit(bytes[0], bytes[1]));
        }

        [Fact]
        public void 校准值_非数字与越界抛异常()
        {
            Assert.Throws<ArgumentException>(() => Common.StringTo2Bytes("abc"));
            // 32768 needs 16 bits, one more than the 15-bit magnitude can hold.
            Assert.Throws<ArgumentOutOfRangeException>(() => Common.StringTo2Bytes("32768"));
        }

        [Fact]
        public void 每两个字符插入空格()
        {
            Assert.Equal("01 23", Common.insertSpace("0123"));
        }
    }
}
