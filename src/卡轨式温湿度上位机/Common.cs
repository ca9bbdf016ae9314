/*
 * Helpers for talking to serial devices. They convert between hex text and bytes and append Modbus
 * CRC-16, Maxim CRC-8 or XOR checksums to hex command strings. They also pack and unpack 15-bit
 * sign-magnitude integers and IEEE-754 floats, map unit names to unit codes, decode 6-bit packed
 * characters and append to a locked log file. Hex text here means two-digit bytes separated by
 * single spaces: HextoByte parses it, ByteToHex produces it, and bucrc, bucrc8 and buxor run both
 * around a checksum. Public static fields hold program-wide state such as the three
 * SerialportHelper instances and the connection flag.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace 卡轨式温湿度上位机
{
    public class Common
    {
        /// <summary>
        /// For every name, the value equals what 单位代码 returns for the matching string; DegC matches
        /// "°C", which also gives 32.
        /// </summary>
        public enum 单位代码enum  //用于value.数值转换 - Hart命令跟modbus命令不相同
        {
            inH2O = 1,
            inHg = 2,
            ftH2O = 3,
            mmH2O = 4,
            mmHg = 5,
            psi = 6,
            bar = 7,
            mbar = 8,
            gPerCM2 = 9,
            kgPerCM2 = 10,
            Pa = 11,
            kPa = 12,
            Torr = 13,
            atm = 14,
            MPa = 237,
            i4H2O = 238,
            m4H2O = 239,
            DegC = 32,
            mV = 36,
            mA = 39,
            Percent = 57,
          

        }
        public static dynamic json = null;
        public static string resourcePath = $"pack://application:,,,/通用配置软件;component/";

        /// <summary>
        /// AppDomain's BaseDirectory normally ends with a directory separator, and log depends on
        /// that when it appends "log.txt" directly.
        /// </summary>
        public static string basepath = AppDomain.CurrentDomain.BaseDirectory;
        public static bool IsConnect = false;
        /// <summary>
        /// Shared port wrappers; they stay null until some caller assigns them.
        /// </summary>
        public static SerialportHelper sp1;
        public static SerialportHelper sp2;
        public static SerialportHelper sp3;

        public static string uname = "";
        /// <summary>
        /// Parses space-separated hex such as "01 03 0A" into {0x01, 0x03, 0x0A}. A blank string,
        /// or any token that fails to parse, gives an empty array instead of an exception.
        /// </summary>
        public static byte[] HextoByte(string Hex)
        {
            try
            {
                if (Hex.Trim() == "") return new byte[] { };
                // Splitting on a single space means a double space yields an empty token;
                // Convert.ToByte throws on it, so the whole result becomes empty.
                string[] hexStrArray = Hex.Trim().Split(' ');
                byte[] byteArray = new byte[hexStrArray.Count()];
                for (int i = 0; i < byteArray.Length; i++)
                {
                    byteArray[i] = Convert.ToByte(hexStrArray[i], 16);
                }
                return byteArray; //16进制字符串转成字节数组
            }
            catch
            {
                return new byte[] { };
            }

        }
        public static string ByteToHex(byte[] bytes)
        {
            string sHex = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte becomes two uppercase digits plus a space, e.g. {0x0A, 0xFF} → "0A
                    // FF " → "0A FF" after TrimEnd. A null array gives "".
                    sHex += bytes[i].ToString("X2") + " ";
                }
                sHex = sHex.TrimEnd();
            }
            return sHex;

        }
        /// <summary>
        /// Maps a unit name to its numeric code. A name not listed, including a case difference
        /// such as "kpa", falls through and returns 0.
        /// </summary>
        public static int 单位代码(string 单位名称)
        {
            int ret = 0;
            switch (单位名称)
            {
                case "inH2O":
                    ret = 0x01;
                    break;
                case "inHg":
                    ret = 0x02;
                    break;
                case "ftH2O":
                    ret = 0x03;
                    break;
                case "mmH2O":
                    ret = 0x04;
                    break;
                case "mmHg":
                    ret = 0x05;
                    break;
                case "psi":
                    ret = 0x06;
                    break;
                case "bar":
                    ret = 0x07;
                    break;
                case "mbar":
                    ret = 0x08;
                    break;
                case "gPerCM2":
                    ret = 0x09;
                    break;
                case "kgPerCM2":
                    ret = 0x0A;
                    break;
                case "Pa":
                    ret = 0x0B;
                    break;
                case "kPa":
                    ret = 0x0C;
                    break;
                case "Torr":
                    ret = 0x0D;
                    break;
                case "atm":
                    ret = 0x0E;
                    break;
                case "°C":
                    ret = 0x20;
                    break;
                case "°F":
                    ret = 0x21;
                    break;
                case "mV":
                    ret = 36;
                    break;
                case "mA":
                    ret = 39;
                    break;
                case "Percent":
                    ret = 57;
                    break;
                case "MPa":
                    ret = 237;
                    break;
                case "i4H2O":
                    ret = 238;
                    break;
                case "m4H2O":
                    ret = 239;
                    break;

            }
            return ret;

        }
        /// <summary>
        /// The input is the code as two uppercase hex digits, e.g. "0C" gives "kPa" and "ED" (237)
        /// gives "MPa". Lowercase digits or unlisted codes give "".
        /// </summary>
        public static string 单位代码Ex(string 单位代码)  //用于discovery命令中的单位显示
        {
            string ret = "";
            switch (单位代码)
            {
                case "01":
                    ret = "inH2O";
                    break;
                case "02":
                    ret = "inHg";
                    break;
                case "03":
                    ret = "ftH2O";
                    break;
                case "04":
                    ret = "mmH2O";
                    break;
                case "05":
                    ret = "mmHg";
                    break;
                case "06":
                    ret = "psi";
                    break;
                case "07":
                    ret = "bar";
                    break;
                case "08":
                    ret = "mbar";
                    break;
                case "09":
                    ret = "gPerCM2";
                    break;
                case "0A":
                    ret = "kgPerCM2";
                    break;
                case "0B":
                    ret = "Pa";
                    break;
                case "0C":
                    ret = "kPa";
                    break;
                case "0D":
                    ret = "Torr";
                    break;
                case "0E":
                    ret = "atm";
                    break;
                case "20":
                    ret = "°C";
                    break;
                case "21":
                    ret = "°F";
                    break;
                case "24":
                    ret = "mV";
                    break;
                case "27":
                    ret = "mA";
                    break;
                case "39":
                    ret = "%";
                    break;
                case "ED":
                    ret = "MPa";
                    break;
                case "EE":
                    ret = "i4H2O";
                    break;
                case "EF":
                    ret = "m4H2O";
                    break;
            }
            return ret;

        }

        /// <summary>
        /// 15bit有符号
        /// 2字节合成 15bit有符号整数（bit15为符号位：1=负，0=正）
        /// </summary>
        public static int BytesToSigned15Bit(byte highByte, byte lowByte)
        {
            // 合成原始16bit数值
            ushort rawValue = (ushort)((highByte << 8) | lowByte);

            // 判断符号：bit15为1时，要求是负数
            bool isNegative = (rawValue & 0x8000) != 0;

            // 取低15位为数值绝对值（0~32767）
            int absValue = rawValue & 0x7FFF;

            // 转为有符号整数
            if (isNegative)
                absValue = -absValue;

            // E.g. 0x80,0x05 gives -5 and 0x00,0x05 gives 5, while 0x80,0x00 gives 0, so zero has
            // two encodings.
            return absValue; // 返回范围为 -32767 ~ 32767
        }

        /// <summary>
        /// Inverse of BytesToSigned15Bit: "-5" → raw 0x8005 → {0x80, 0x05}. Text that is not an
        /// integer throws ArgumentException, and -32768 is rejected because the magnitude has only
        /// 15 bits.
        /// </summary>
        public static byte[] StringTo2Bytes(string numberStr)
        {
            if (!int.TryParse(numberStr, out int value))
                throw new ArgumentException("无效数字");

            if (value < -32767 || value > 32767)
                throw new ArgumentOutOfRangeException("数字必须在 -32767 ~ 32767 之间");

            int absValue = Math.Abs(value);

            ushort raw;
            if (value < 0)
                raw = (ushort)(0x8000 | absValue);
            else
                raw = (ushort)absValue;

            byte high = (byte)(raw >> 8);
            byte low = (byte)(raw & 0xFF);

            return new byte[] { high, low };
        }




        public static string FloatToHex(float paraFloat) //float转ieee754
        {
            string ret = "";
            // BitConverter returns bytes in machine order, so on a little-endian machine 1.0f
            // comes out as "00 00 80 3F".
            byte[] a = BitConverter.GetBytes(paraFloat);
            foreach (byte b in a)
            {
                ret = ret + (b.ToString("X2") + " ");
            }
            return ret.Trim();

        }

        public static string FloatToHexEx(float paraFloat) //高字节存前位
        {
            string ret = "";
            byte[] a = BitConverter.GetBytes(paraFloat);
            // Writes the bytes in reverse index order, so on a little-endian machine 1.0f becomes
            // "3F 80 00 00", the big-endian form HexToFloat reads.
            ret = ret + (a[3].ToString("X2") + " " + a[2].ToString("X2") + " " + a[1].ToString("X2") + " " + a[0].ToString("X2"));
            return ret.Trim();

        }
        public static float HexToFloat(string hexStr)  //hexStr 必须为大端 ;可兼容0x 开头
        {
            // 去除空格
            hexStr = hexStr.Replace(" ", "");
            // After ToUpper, the check for "0X" is enough to catch either case of the prefix.
            hexStr = hexStr.Trim().ToUpper();
            if (hexStr.StartsWith("0X") || hexStr.StartsWith("0x"))
            {
                hexStr = hexStr.Substring(2);
            }
            if (hexStr.Length != 8)
            {
                // float.MinValue marks text that is not exactly 8 hex digits, so callers must
                // compare against it. Non-hex characters still throw from Convert.ToByte.
                return float.MinValue;
            }
            byte[] bytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                // Reverses the byte order: "3F800000" puts 0x3F in bytes[3] and 0x00 in bytes[0],
                // which a little-endian BitConverter reads as 1.0f.
                bytes[i] = Convert.ToByte(hexStr.Substring((3 - i) * 2, 2), 16);

            }

            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// 每n个字符插入一个空格
        /// </summary>
        /// <param name="input"></param>
        /// <param name="sublength"></param>
        /// <returns></returns>
        public static string insertSpace(string input,int sublength= 2)
        {
            // "0103ABCD" becomes "01 03 AB CD". A leftover shorter than sublength is kept
            // unspaced, e.g. "0103A" → "01 03 A".
            return Regex.Replace(input, @"(\w{" + sublength + "})", "$1 ").Trim(' ');
        }
        /// <summary>
        /// bytes转 crc 校验结果 (bytes 不含crc 字节)
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] GetModbusCrc16(byte[] bytes)
        {
            byte[] crc16 = new byte[2];
            // hi and lo are the two halves of a 16-bit register started at 0xFFFF, as Modbus CRC
            // requires.
            byte hi = 0xFF;
            byte lo = 0xFF;
            // Together these form 0xA001, the bit-reversed Modbus polynomial used with right
            // shifts.
            byte CRC_Hi = 0xA0;
            byte CRC_Lo = 0x01;
            for (int i = 0; i < bytes.Length; i++)
            {
                lo = (byte)(lo ^ bytes[i]);
                for (int j = 0; j < 8; j++)//每个字节数据都要右移8次，检测每一位是否为1
                {
                    byte hitemp = hi;
                    byte lotemp = lo;
                    hi = (byte)(hi >> 1);
                    lo = (byte)(lo >> 1);
                    // Both halves are shifted separately, so bit 0 of the old high byte is carried
                    // into bit 7 of the low byte to act as one 16-bit shift.
                    if ((hitemp & 1) == 1)
                    {
                        lo = (byte)(lo | 128);  //128  1000 0000
                    }
                    // The bit shifted out of the register decides whether the polynomial is XORed
                    // in.
                    if ((lotemp & 1) == 1)
                    {
                        hi = (byte)(hi ^ CRC_Hi);
                        lo = (byte)(lo ^ CRC_Lo);
                    }
                }
            }
            // The low byte comes first, matching Modbus frame order, e.g. 01 03 00 00 00 01 gives
            // {0x84, 0x0A}. An empty input returns {0xFF, 0xFF}.
            return new byte[] { lo, hi };
        }
        /// <summary>
        /// bytes转 crc8校验结果 (bytes 不含crc 字节)
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static byte[] Crc8Maxim(byte[] buffer, int start =0,int len = 0)
        {
            // 参数校验
            if (buffer == null || buffer.Length == 0) return null;
            if (start < 0) return null;

            // 确定计算长度
            if (len == 0) len = buffer.Length - start;
            // A len of 0 means "to the end", e.g. start 2 on a 5-byte buffer covers indexes 2–4. A
            // range past the end returns null rather than throwing.
            int end = start + len;
            if (end > buffer.Length) return null;

            byte crc = 0x00;

            // 按 Maxim DOW CRC 算法计算
            for (int i = start; i < end; i++)
            {
                crc ^= buffer[i];

                for (int j = 0; j < 8; j++)
                {
                    // 0x8C is the reflected form of the Maxim CRC-8 polynomial, applied as each
                    // low bit shifts out.
                    if ((crc & 0x01) > 0)
                        crc = (byte)((crc >> 1) ^ 0x8c);
                    else
                        crc >>= 1;
                }
            }

            return new byte[] { crc };
        }
        /// <summary>
        /// 生成modbus命令串
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static string bucrc(string cmd)
        {

            // E.g. "01 03 00 00 00 01" becomes "01 03 00 00 00 01 84 0A".
            cmd = cmd + " " + ByteToHex(GetModbusCrc16(HextoByte(cmd)));
            return cmd;
        }
        public static string bucrc8(string cmd)
        {

            // For empty or unparsable text, HextoByte gives an empty array and Crc8Maxim returns
            // null, which ByteToHex turns into "", so only a trailing space is appended.
            cmd = cmd + " " + ByteToHex(Crc8Maxim(HextoByte(cmd)));
            return cmd;
        }
        public static byte Xor(byte[] data)
        {
            // XOR of all bytes; an empty array gives 0.
            byte xor = 0;
            for (int i = 0; i < data.Length; i++)
            {
                xor ^= data[i];  // 异或
            }
            return xor;
        }
        public static string buxor(string data)
        {
            // E.g. "01 02 04" becomes "01 02 04 07".
            return data + " " + Xor(HextoByte(data)).ToString("X2");
        }

        /// <summary>
        /// Unpacks 6-bit characters from space-separated hex bytes. The total bit count must be a
        /// multiple of 6, e.g. 3 bytes give 24 bits and 4 characters; otherwise Substring throws on
        /// the last group.
        /// </summary>
        public static string unpacked(string hexstr)
        {
            string bits = "";
            string lwsend = "";
            var strs = hexstr.Split(' ');
            for (int j = 0; j < strs.Length; j++)
            {
                bits += Convert.ToString(Convert.ToInt32(strs[j], 16), 2).PadLeft(8, '0');
            }
            for (int i = 0; i < bits.Length; i += 6)
            {
                string reststr = bits.Substring(i, 6);
                int num = Convert.ToInt32(reststr, 2);
                // Values 32–63 keep their value and 0–31 gain 0x40. For example, 000001 becomes
                // 0x41 'A' and 100000 becomes 0x20, a space.
                if (32 <= num && num <= 63)
                {
                    reststr = "00" + bits.Substring(i, 6);
                }
                else
                {
                    reststr = "01" + bits.Substring(i, 6);
                }

                lwsend += Convert.ToInt32(reststr, 2).ToString("X2") + " ";
            }
            byte[] buff = HextoByte(lwsend.Trim());
            // Every decoded code lies between 0x20 and 0x5F, so it is read as ASCII-range text
            // through Encoding.Default.
            var result = System.Text.Encoding.Default.GetString(buff).Replace("`", "");
            return result;
        }

        public static void log(string msg)
        {

            try
            {
                // The write lock stops concurrent callers from interleaving lines or deleting the
                // file while another thread writes to it.
                LogWriteLock.EnterWriteLock();
                if (System.IO.File.Exists(basepath + "log.txt"))
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(Common.basepath + "log.txt");
                    long length = fileInfo.Length;
                    // Once the log passes 300 MB (314,572,800 bytes), it is deleted and a fresh
                    // one is started below.
                    if (length > (1024 * 1024 * 300))
                        System.IO.File.Delete(basepath + "log.txt");


                }
                if (!System.IO.File.Exists(basepath + "log.txt"))
                {

                    using (var file = System.IO.File.Create(basepath + "log.txt"))
                    {
                    }
                }
                System.IO.StreamWriter sw = new System.IO.StreamWriter(basepath + "log.txt", true, System.Text.Encoding.Default);

                // Each entry is a millisecond timestamp line, followed by the message on its own
                // line.
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff") + "      \r\n" + msg);

                sw.Close();

            }
            catch { }
            finally
            {
                // Releasing the lock in finally keeps it from staying held when an I/O error is
                // swallowed by the empty catch.
                LogWriteLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// C# runs all static field initializers before any static method executes, so log can use
        /// this lock even though it is declared last.
        /// </summary>
        private static ReaderWriterLockSlim LogWriteLock = new ReaderWriterLockSlim();
    }
}
