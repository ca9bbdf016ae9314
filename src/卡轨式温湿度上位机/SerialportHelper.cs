/*
 * Wraps a System.IO.Ports.SerialPort, returning received bytes through the cb callback and sending
 * string, hex or encoded text. Callers construct it, set cb, Open it, then Send; DataReceived
 * handling drains the port into a shared buffer and passes cb a fresh copy of each burst. Open,
 * Close and Send report failure through their return values rather than exceptions.
 */
using System;
using System.Text;

namespace 卡轨式温湿度上位机
{
    public class SerialportHelper
    {
        public System.IO.Ports.SerialPort sp = null;
        /// <summary>
        /// Every receive pass starts again at offset 0, so this buffer only stages one burst, which
        /// must fit in its 2,097,152 bytes.
        /// </summary>
        byte[] buff = new byte[2097152];  //串口接收缓存区
        int count = 0;

        public delegate void CB(byte[] data);  //数据回调函数
        public CB cb;

        /// <summary>
        /// Defaults to 1200 baud, odd parity, 8 data bits and one stop bit; the port is not opened
        /// here.
        /// </summary>
        public SerialportHelper(string com, int baudRate = 1200)
        {
            sp = new System.IO.Ports.SerialPort(com, baudRate, System.IO.Ports.Parity.Odd, 8, System.IO.Ports.StopBits.One);
            sp.ReadBufferSize = 1024 * 1024 * 2; //设置缓冲区大小
            // SerialPort raises DataReceived on a secondary thread, so cb runs off the thread that
            // created this object.
            sp.DataReceived += Sp_DataReceived1;
        }
        public SerialportHelper(string com, int baudRate, int ParityIndex, int StopIndex)
        {
            // ParityIndex is cast straight to the Parity enum: 0 None, 1 Odd, 2 Even, 3 Mark, 4
            // Space.
            sp = new System.IO.Ports.SerialPort(com, baudRate, (System.IO.Ports.Parity)ParityIndex, 8, ConvertToStopBits(StopIndex));
            sp.ReadBufferSize = 1024 * 64; //设置缓冲区大小
            sp.DataReceived += Sp_DataReceived1;
        }
        /// <summary>
        /// Polls every 1 ms and passes cb whatever has arrived since the last poll.
        /// </summary>
        private void ReadThread()
        {
            
            int bytescount = 0;
            int buffcount = 0;
            while (true)
            {
                System.Threading.Thread.Sleep(1);
                if (sp == null || !sp.IsOpen) continue;
                bytescount = 0;
                buffcount = 0;
                while ((bytescount = sp.BytesToRead) > 0)
                {
                    byte[] bytes = new byte[bytescount];
                    sp.Read(bytes, 0, bytescount);
                    Array.Copy(bytes, 0, buff, buffcount, bytescount);
                    buffcount += bytescount;
                }
                byte[] receive = new byte[buffcount];
                Array.Copy(buff, 0, receive, 0, buffcount);
                if (buffcount > 0)
                {
                    cb(receive);
                }

            }
        }

        System.IO.Ports.StopBits ConvertToStopBits(int StopIndex)
        {
            switch (StopIndex)
            {
                case 0:  // 1位止位
                    return System.IO.Ports.StopBits.One;
                case 1:  // 1.5位止位
                    return System.IO.Ports.StopBits.OnePointFive;
                case 2:  // 2位止位
                    return System.IO.Ports.StopBits.Two;
                default:
                    return System.IO.Ports.StopBits.One; // 如果传入值不在预期范围内，返回默认值
            }
        }

        public bool GetStatus()
        {
            return sp.IsOpen;
        }

        /// <summary>
        /// Reads twice, 10 ms apart, so bytes that arrive just after the event are joined into the
        /// same callback.
        /// </summary>
        private void Sp_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            int buffcount = 0;
            int bytescount = 0;
            int loop = 2;
            while (loop>0)
            {
                bytescount = sp.BytesToRead;
                byte[] bytes = new byte[bytescount];
                sp.Read(bytes, 0, bytescount);
                Array.Copy(bytes, 0, buff, buffcount, bytescount);
                buffcount += bytescount;
                System.Threading.Thread.Sleep(10);
                loop--;
            }
            byte[] receive = new byte[buffcount];
            Array.Copy(buff, 0, receive, 0, buffcount);
            if (cb != null && receive.Length > 0)
            {
                cb(receive);
            }
        }

        private void Sp_DataReceived1(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            int buffcount = 0;
            int bytescount = 0;
            try
            {
                // The 5 ms pause after each read lets the rest of a frame arrive. The loop ends
                // only when a pause passes with nothing new, so a steady stream keeps it running.
                while ((bytescount = sp.BytesToRead) > 0)
                {
                    byte[] bytes = new byte[bytescount];
                    sp.Read(bytes, 0, bytescount);
                    Array.Copy(bytes, 0, buff, buffcount, bytescount);
                    buffcount += bytescount;
                    System.Threading.Thread.Sleep(5);
                }
            }
            catch (InvalidOperationException)
            {
                // Bytes read before the close are dropped and cb is not called.
                return;  //读取中串口已被关闭
            }
            byte[] receive = new byte[buffcount];
            Array.Copy(buff, 0, receive, 0, buffcount);
            if (cb != null && receive.Length > 0)
            {
                cb(receive);
            }
        }

       

        /// <summary>
        /// Returns false instead of throwing, for example when the port name does not exist or is
        /// already in use.
        /// </summary>
        public bool Open()
        {
            try
            {
                sp.Open();
                return true;
            }
            catch
            { return false; }

        }

        public void Close()
        {
            try
            {
                if(sp!=null)sp.Close();
            }
            catch
            { }

        }

        /// <summary>
        /// Closes the port when the object is garbage-collected, ignoring any errors.
        /// </summary>
        ~SerialportHelper()
        {
            try
            {
                if(sp != null) sp.Close();
                sp.Dispose();
            }
            catch
            { }

        }
        /// <summary>
        /// type 1 writes the text through the port's own encoding, 2 parses it as space-separated
        /// hex, and 3 encodes it with Encoding.Default. Returns -1 if the port is closed or the
        /// write throws.
        /// </summary>
        public int Send(string Data, int type = 2)
        {
            if (sp != null && sp.IsOpen)
            {
                if (type == 1)
                {
                    try
                    {
                        sp.Write(Data); //字符串发送
                    }
                    catch
                    {
                        return -1;
                    }
                }

                if (type == 2)
                {
                    try
                    {
                        // Malformed hex makes HextoByte return an empty array, so nothing is
                        // written but 1 is still returned.
                        byte[] bs = Common.HextoByte(Data);//16进制发送
                        sp.Write(bs, 0, bs.Length);
                    }
                    catch
                    {
                        return -1;
                    }
                }
                if (type == 3)
                {
                    try
                    {
                        byte[] bs = Encoding.Default.GetBytes(Data);
                        sp.Write(bs, 0, bs.Length);
                    }
                    catch
                    { return -1; }
                }
                return 1;
            }
            else
            {
                return -1;
            }
        }
    }
}
