/*
 * Drives an RS-485 Modbus module with eight temperature channels from a WPF panel. It opens a
 * serial port, sends requests to read temperatures, calibration offsets and communication
 * settings, writes new settings or offsets, triggers reset or restart, and scans baud and framing
 * combinations to find a device. Each sender sets the shared WaitFlag to name the reply it
 * expects, sends the frame, waits a fixed delay, then checks whether WaitFlag was advanced to its
 * success value. DataCallBack reassembles received chunks into frames in que and log entries in
 * que1; a 10 ms timer parses que against WaitFlag and updates controls through the Dispatcher,
 * while a background loop feeds que1 into RefreshInfo. Log text collects in InfoStr under lockobj,
 * and a 100 ms DispatcherTimer moves it into the RichTextBox paragraph that UserControl_Loaded
 * attaches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.IO.Ports;
using System.Threading;
using 卡轨式温湿度上位机;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System.Timers;

namespace TalleRel.SubScene2
{
    /// <summary>
    /// Temperature.xaml 的交互逻辑
    /// </summary>
    public partial class Temperature : UserControl
    {
        /// <summary>
        /// Fires on the UI thread every 100 ms to move buffered log text into the RichTextBox; see
        /// TimerRefreshInfo_Tick.
        /// </summary>
        System.Windows.Threading.DispatcherTimer TimerRefreshInfo;
        /// <summary>
        /// Hover texts for the three help icons, shown in tipsBorder by the imagetips*_MouseEnter
        /// handlers.
        /// </summary>
        string tipstr1 = "串口通信参数：上位机和模块之间能正常通信的参数，通信参数的站地址、波特率、校验位、停止位必须保证完全相同才能正常建立通信。";
        string tipstr2 = "参数设置：上位机已经和模块能正常通信，需要修改模块的通信参数，比如更改模块的站地址、波特率、校验位、停止位。";
        string tipstr3 = "参考温度和采集温度有差值时，可通过加减来修正温度，采集温度偏低就增加，采集温度偏高就减少，比如：+12.3表示温度增加12.3℃，-6.7表示温度减少6.7℃，偏移量数值范围：-20.0到20.0之间（支持小数点后一位）";
        /// <summary>
        /// Log text waiting to be shown. RefreshInfo appends to it and TimerRefreshInfo_Tick
        /// empties it, both under lockobj, because appends come from worker threads.
        /// </summary>
        string InfoStr = "";
        /// <summary>
        /// Device address used to build the next request; each sender reparses it from textBox1
        /// before building its frame, and the polling loop reads it on every pass.
        /// </summary>
        int ModbusAddr = 1;
        /// <summary>
        /// Names the reply currently expected. Senders set it before sending, Quetimer_Elapsed
        /// compares each received frame against it and replaces it with a success value on a match,
        /// and senders clear it after their wait. Only one request can be matched at a time, and a
        /// frame arriving while no branch matches the value is dropped.
        /// </summary>
        string WaitFlag = "";
        /// <summary>
        /// Complete received frames, filled by DataCallBack on the serial callback thread and
        /// drained by Quetimer_Elapsed.
        /// </summary>
        ConcurrentQueue<byte[]> que = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Received-frame log entries from DataCallBack, consumed by the background task started in
        /// the constructor, which passes them to RefreshInfo.
        /// </summary>
        ConcurrentQueue<QueMode> que1 = new ConcurrentQueue<QueMode>();
        object lockobj = new object();
        int xAddr = 0;
        int xBaudRateIndex = -1;
        int xParityIndex = -1;
        /// <summary>
        /// The single paragraph that holds all log runs; UserControl_Loaded adds it to the
        /// RichTextBox document.
        /// </summary>
        Paragraph paragraph = new Paragraph();
        public Temperature()
        {
            InitializeComponent();
            //加载串口
            comboBox1.Items.Clear();
            // Port names are sorted as strings, so COM10 comes before COM2; the first entry is
            // preselected when any exist.
            List<string> portnames = SerialPort.GetPortNames().ToList();
            portnames.Sort();
            foreach (string s in portnames)
            {
                comboBox1.Items.Add(s);
            }
            if (comboBox1.Items.Count > 0)
                comboBox1.SelectedIndex = 0;
            // A System.Timers.Timer raises Elapsed on a thread-pool thread, so the parser touches
            // controls only through the Dispatcher.
            System.Timers.Timer Quetimer = new System.Timers.Timer();
            Quetimer.Interval = 10;
            Quetimer.Elapsed += Quetimer_Elapsed;
            Quetimer.Start();
            // Worker that pulls log entries from que1, sleeping 2 ms between attempts, and
            // forwards them to RefreshInfo; the loop has no exit condition.
            Task Quetask = new Task(
                () =>
                {
                    while (true)
                    {
                        System.Threading.Thread.Sleep(2);
                        if (!que1.TryDequeue(out QueMode o))
                            continue;
                        RefreshInfo(o.type, o.msg);
                    }
                });
            Quetask.Start();
            //定时
            this.TimerRefreshInfo = new System.Windows.Threading.DispatcherTimer();
            this.TimerRefreshInfo.Interval = TimeSpan.FromMilliseconds(100);
            this.TimerRefreshInfo.Tick += TimerRefreshInfo_Tick;
            this.TimerRefreshInfo.IsEnabled = true;

            // Makes sure a document exists before UserControl_Loaded attaches the log paragraph to
            // it.
            if (richTextBox1.Document == null)
                richTextBox1.Document = new FlowDocument();
        }
        /// <summary>
        /// Runs on the UI thread. Holding lockobj stops an append from a worker thread from landing
        /// between reading InfoStr and clearing it. Once the paragraph passes 5000 runs, all of
        /// them are removed so the log cannot grow without bound.
        /// </summary>
        private void TimerRefreshInfo_Tick(object sender, EventArgs e)
        {
            lock (lockobj)
            {
                if (InfoStr != "")
                {
                    Run r = new Run(InfoStr);
                    InfoStr = "";
                    paragraph.Inlines.Add(r);
                    this.richTextBox1.ScrollToEnd();
                    if (paragraph.Inlines.Count > 5000)
                        paragraph.Inlines.Clear();
                }
            }
        }
        /// <summary>
        /// Drains every queued frame and parses it according to WaitFlag. The index checks follow
        /// Modbus RTU layout: byte 0 is the slave address, byte 1 the function code (0x03 read
        /// registers, 0x06 write single register, 0x10 write multiple registers), and for reads
        /// byte 2 is the data byte count. A frame too short for the indexes read throws, and the
        /// empty catch drops it.
        /// </summary>
        private void Quetimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            while (que.TryDequeue(out byte[] o))
            {
                try
                {
                    // For this flag a frame only clears WaitFlag; no data is taken from it.
                    if (WaitFlag == "读数据")
                    {
                        if (o[1] == 0x03 && o[2] == 0x04)
                        {

                        }
                        WaitFlag = "";
                    }
                    else if (WaitFlag == "恢复出厂设置")
                    {
                        // Success requires the echo of the write-single-register request, register
                        // 0x000D with value 0x005A, which are the same bytes 恢复出厂Click sends.
                        if (o[1] == 0x06 && o[2] == 0x00 && o[3] == 0x0d && o[4] == 0x00 && o[5] == 0x5a)
                        {
                            WaitFlag = "恢复出厂设置成功";
                        }
                    }
                    else if (WaitFlag == "重启")
                    {
                        // Matches the echo of the restart write, register 0x000E with value
                        // 0x005A, as sent by 重启Click and 设置Click.
                        if (o[1] == 0x06 && o[2] == 0x00 && o[3] == 0x0e && o[4] == 0x00 && o[5] == 0x5a)
                        {
                            WaitFlag = "重启成功";
                        }
                    }
                    else if (WaitFlag == "读取参数")
                    {
                        // The eight data bytes are the four registers read from address 0: device
                        // address, baud index, stop index and parity index, each big-endian. For
                        // example 00 01 00 03 00 00 00 00 gives address 1, getBaudRate(3) = 9600,
                        // getStop(0) = 1 and getParity(0) = 无校验.
                        if (o[1] == 0x03 && o[2] == 0x08)
                        {
                            string txts = Common.ByteToHex(new byte[] { o[3], o[4] });
                            // The ByteToHex text has its spaces removed and is parsed in base 16,
                            // which turns the two bytes into one 16-bit value.
                            int Addr = Convert.ToInt32(txts.Replace(" ", ""), 16);
                            string txtp = Common.ByteToHex(new byte[] { o[5], o[6] });
                            int baudRate = getBaudRate(Convert.ToInt32(txtp.Replace(" ", ""), 16));
                            string txtst = Common.ByteToHex(new byte[] { o[7], o[8] });
                            float stop = getStop(Convert.ToInt32(txtst.Replace(" ", ""), 16));
                            string txtpar = Common.ByteToHex(new byte[] { o[9], o[10] });
                            string parity = getParity(Convert.ToInt32(txtpar.Replace(" ", ""), 16));
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                textBlock1.Text = "读取成功\n地址：" + Addr.ToString() + "\n波特率：" + baudRate.ToString()
                                + "\n停止位：" + stop.ToString() + "\n校验位：" + parity;
                                tipsBorder1.Visibility = Visibility.Visible;
                            }));
                        }
                    }
                    else if (WaitFlag == "读串口信息1")
                    {
                        // Same parsing as the 读取参数 branch, used by the device search. Here
                        // WaitFlag is also advanced, so button4_Click can see that the device
                        // answered.
                        if (o[1] == 0x03 && o[2] == 0x08)
                        {
                            string txts = Common.ByteToHex(new byte[] { o[3], o[4] });
                            int Addr = Convert.ToInt32(txts.Replace(" ", ""), 16);
                            string txtp = Common.ByteToHex(new byte[] { o[5], o[6] });
                            int baudRate = getBaudRate(Convert.ToInt32(txtp.Replace(" ", ""), 16));
                            string txtst = Common.ByteToHex(new byte[] { o[7], o[8] });
                            float stop = getStop(Convert.ToInt32(txtst.Replace(" ", ""), 16));
                            string txtpar = Common.ByteToHex(new byte[] { o[9], o[10] });
                            string parity = getParity(Convert.ToInt32(txtpar.Replace(" ", ""), 16));
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                textBlock1.Text = "读取成功\n地址：" + Addr.ToString() + "\n波特率：" + baudRate.ToString()
                                + "\n停止位：" + stop.ToString() + "\n校验位：" + parity;
                                tipsBorder1.Visibility = Visibility.Visible;
                            }));
                            WaitFlag = "读串口信息1成功";
                        }
                    }                    
                    else if (WaitFlag == "设置串口信息")
                    {
                        // A write-multiple reply echoes the start address and register count. Byte
                        // 3 is the low byte of start 0 and byte 5 the low byte of count 4. Any
                        // other frame under this flag shows a failure notice for three seconds.
                        if (o[1] == 0x10 && o[3] == 0x00 && o[5] == 0x04)
                        {
                            WaitFlag = "设置串口信息成功";
                        }
                        else
                        {
                            // The async lambda runs on the UI thread, so the Task.Delay pause does
                            // not block it, and the notice is hidden afterwards.
                            this.Dispatcher.Invoke(async () =>
                            {
                                lbtips.Visibility = Visibility.Visible;
                                lbtips.Content = "设置串口信息失败";
                                await Task.Delay(3000);
                                lbtips.Visibility = Visibility.Hidden;
                            });
                        }
                    }
                    else if (WaitFlag == "读温度")
                    {
                        // Reply to reading 16 registers from 0x0050: 0x20 is 32 data bytes, split
                        // into eight 4-byte values, one per channel. Channel i starts at byte 3 +
                        // 4i, so the third channel (i = 2) uses bytes 11 to 14. Each value is
                        // converted by Common.HexToFloat and shown with three decimals.
                        if (o[1] == 0x03 && o[2] == 0x20)
                        {
                            List<string> temps = new List<string>();
                            for (int i = 0; i < 8; i++)
                            {
                                string txts = Common.ByteToHex(new byte[] { o[3+i*4], o[4 + i * 4], o[5 + i * 4], o[6 + i * 4] });
                                string temperature = Common.HexToFloat(txts).ToString("0.000");
                                temps.Add(temperature);
                            }
                            this.Dispatcher.Invoke(() =>
                            {
                                wen1.Text = temps[0]+" ℃";
                                wen2.Text = temps[1] + " ℃";
                                wen3.Text = temps[2] + " ℃";
                                wen4.Text = temps[3] + " ℃";
                                wen5.Text = temps[4] + " ℃";
                                wen6.Text = temps[5] + " ℃";
                                wen7.Text = temps[6] + " ℃";
                                wen8.Text = temps[7] + " ℃";
                            });
                        }
                    }
                    else if (WaitFlag == "校准配置")
                    {
                        // Echo of the calibration write: start register 0x0010 and count 8 in the
                        // low bytes.
                        if (o[1] == 0x10 && o[3] == 0x10 && o[5] == 0x08)
                        {
                            WaitFlag = "校准配置成功";
                        }
                    }
                    else if (WaitFlag == "读校准")
                    {
                        // Reply to reading 8 registers from 0x0010: 0x10 is 16 bytes, one 16-bit
                        // offset per channel in tenths of a degree.
                        if (o[1] == 0x03 && o[2] == 0x10)
                        {
                            List<string> offsets = new List<string>();
                            for (int i = 0; i < 8; i++)
                            {
                                string txts = Common.ByteToHex(new byte[] { o[3 + i * 2], o[4 + i * 2] });
                                string fuhao = "";
                                // A leading hex digit 8 marks a negative value, and the remaining
                                // digits give the magnitude. For 80 7B the 8 gives the sign, "0" +
                                // "0 7B" parses to 123, and the result is -12.3; 00 7B gives 12.3.
                                // This decodes the format float2Hex writes.
                                if (txts.Substring(0, 1) == "8") 
                                {
                                    fuhao = "-";
                                }
                                float offset = Convert.ToInt32(("0"+txts.Substring(1)).Replace(" ", ""),16) / 10.0f;
                                offsets.Add(fuhao + offset.ToString());
                            }
                            this.Dispatcher.Invoke(() =>
                            {
                                P1.Text = offsets[0];
                                P2.Text = offsets[1];
                                P3.Text = offsets[2];
                                P4.Text = offsets[3];
                                P5.Text = offsets[4];
                                P6.Text = offsets[5];
                                P7.Text = offsets[6];
                                P8.Text = offsets[7];
                            });
                        }
                    }
                    else if (WaitFlag == "轮询查询")
                    {
                        // During the search a reply carrying one register (2 data bytes) is
                        // enough. Byte 0, the responder's own address, is kept in 查询地址 for the
                        // follow-up read.
                        if (o[1] == 0x03 && o[2] == 0x02)
                        {
                            查询地址 = Convert.ToInt32(o[0]);
                            WaitFlag = "轮询查询成功";
                        }
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Text that is not an integer, including empty text, is replaced with 1. Setting Text
        /// raises this event again, but 1 parses, so the cycle stops there.
        /// </summary>
        private void textBox1_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                Convert.ToInt32(textBox1.Text);
            }
            catch
            {
                textBox1.Text = "1";
            }
        }

        /// <summary>
        /// Rescans serial ports the same way as the constructor, replacing the list.
        /// </summary>
        private void button1_Click(object sender, MouseButtonEventArgs e)
        {
            //加载串口
            comboBox1.Items.Clear();
            List<string> portnames = SerialPort.GetPortNames().ToList();
            portnames.Sort();
            foreach (string s in portnames)
            {
                comboBox1.Items.Add(s);
            }
            if (comboBox1.Items.Count > 0)
                comboBox1.SelectedIndex = 0;
        }

        /// <summary>
        /// Chooses open or close from the button caption. Opening first closes any existing
        /// Common.sp1, then builds a SerialportHelper from the port name, the baud text and the
        /// selected indexes of comboBox3 and comboBox4. Only on success does it wire DataCallBack
        /// as the receive callback, so that replies reach the queues.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            if (button2.Content.ToString() == "打开串口")
            {
                if (Common.sp1 != null)
                    Common.sp1.Close();
                    Common.sp1 = new SerialportHelper(comboBox1.Text,
                                    Convert.ToInt32(comboBox2.Text),
                                    comboBox3.SelectedIndex,
                                    comboBox4.SelectedIndex);
                    var res = Common.sp1.Open();
                if (res)
                {
                    Common.sp1.cb = this.DataCallBack;
                    RefreshInfo(0, "串口打开成功");
                    button2.Content = "关闭串口";
                }
                else
                {
                    RefreshInfo(0, "串口打开失败");
                }
            }
            else if (button2.Content.ToString() == "关闭串口")
            {
                // Closes the existing port object if there is one; the caption returns to 打开串口
                // either way.
                if (Common.sp1 != null)
                    Common.sp1.Close();
                RefreshInfo(0, "串口关闭成功");
                button2.Content = "打开串口";
            }
        }

        /// <summary>
        /// Callable from any thread, because it only appends a timestamped entry to InfoStr under
        /// lockobj and the UI timer displays it later. Type 0 is an info line, 1 a sent frame and 2
        /// a received frame; any other type gets no prefix.
        /// </summary>
        private void RefreshInfo(int type, string msg)
        {
            lock (lockobj)
            {
                //加入日志
                string dataReceivedTime = DateTime.Now.ToString("HH:mm:ss.fff");
                var dataReceived = "[" + dataReceivedTime + "]\n";
                if (type == 0)
                    dataReceived += "信息: ";
                else if (type == 1)
                    dataReceived += "发→◇ ";
                else if (type == 2)
                    dataReceived += "收←◆ ";
                dataReceived = dataReceived + msg + "\n";
                InfoStr += dataReceived;

            }
        }
        /// <summary>
        /// Hex text of a partial frame, kept between DataCallBack calls so the next chunk can be
        /// appended to it.
        /// </summary>
        string byteTemp = "";
        /// <summary>
        /// Reassembles frames from the chunks the serial helper delivers. A chunk whose byte 1 is
        /// 0x03 is a read reply whose full length is byte count + 5 (address, function, count,
        /// data, two CRC bytes). If that chunk is complete it is queued; otherwise its hex is held
        /// in byteTemp. Any other chunk is appended to byteTemp, and the joined bytes are queued as
        /// one frame. For a 37-byte temperature reply split 20 + 17, the first chunk is held and
        /// the second completes it.
        /// </summary>
        private void DataCallBack(byte[] data)
        {
            {
                try
                {
                    // Reads bytes 1 and 2, so a chunk shorter than three bytes throws and is
                    // dropped by the catch.
                    if (data[1] == 0x03)
                    {
                        //判断长度
                        int len = Convert.ToInt32(data[2]) + 5;
                        string txt = Common.ByteToHex(data);
                        if (data.Length == len)
                        {
                            //处理已经接收到的数据
                            que1.Enqueue(new QueMode() { type = 2, msg = txt });
                            que.Enqueue(data);
                            byteTemp = "";
                        }
                        else
                        {
                            byteTemp = txt;
                        }
                        return;
                    }
                    else
                    {
                        //拼包
                        string txt = Common.ByteToHex(data);
                        // Trim removes the leading space when byteTemp was empty, so a 0x06 or
                        // 0x10 reply arriving whole passes through unchanged.
                        byteTemp = (byteTemp + " " + txt).Trim();
                        byte[] packet = Common.HextoByte(byteTemp);
                        que1.Enqueue(new QueMode() { type = 2, msg = byteTemp });
                        que.Enqueue(packet);
                        byteTemp = "";
                        return;
                    }
                }
                catch
                { }
            }
        }
        /// <summary>
        /// Maps the baud index stored in the device to a rate. Indexes 0 to 10 are listed; any
        /// other value reads as 9600.
        /// </summary>
        private int getBaudRate(int index)
        {
            int baudRate = 9600;
            switch (index)
            {
                case 0:
                    baudRate = 1200;
                    break;
                case 1:
                    baudRate = 2400;
                    break;
                case 2:
                    baudRate = 4800;
                    break;
                case 3:
                    baudRate = 9600;
                    break;
                case 4:
                    baudRate = 19200;
                    break;
                case 5:
                    baudRate = 38400;
                    break;
                case 6:
                    baudRate = 57600;
                    break;
                case 7:
                    baudRate = 115200;
                    break;
                case 8:
                    baudRate = 230400;
                    break;
                case 9:
                    baudRate = 460800;
                    break;
                case 10:
                    baudRate = 512000;
                    break;
            }
            return baudRate;
        }
        /// <summary>
        /// Maps the stop-bit index read from the device: 0 or 4 gives 1, 1 gives 2, 3 gives 1.5,
        /// and any other value, including 2, gives 1. 设置Click sends index 3 for combo index 2, so
        /// that choice reads back here as 1.5.
        /// </summary>
        private float getStop(int index)
        {
            float stop = 1.0f;
            if (index == 0 || index == 4)
                stop = 1.0f;
            else if (index == 1)
                stop = 2.0f;
            else if (index == 3)
                stop = 1.5f;
            return stop;
        }
        /// <summary>
        /// Maps the parity index read from the device: 1 is Even, 2 is Odd, and everything else,
        /// including 0 and 4, reads as 无校验.
        /// </summary>
        private string getParity(int index)
        {
            string parity = "无校验";
            if (index == 0 || index == 4)
                parity = "无校验";
            else if (index == 1)
                parity = "Even";
            else if (index == 2)
                parity = "Odd";
            return parity;
        }

        private void button6_Click(object sender, RoutedEventArgs e)
        {
            
        }
        private void button5_Click(object sender, RoutedEventArgs e)
        {
            
        }
        private void checkBox1_CheckedChanged(object sender, RoutedEventArgs e)
        {
            
        }
        /// <summary>
        /// Chooses searching or stopping from the caption. The stop branch only sets StopSearch,
        /// which the running search checks after each attempt where the port opened. The search
        /// tries every baud entry of comboBox2 with indexes 0 to 2 of comboBox3 and comboBox4, 9
        /// combinations per baud, and reopens the port each time. Each attempt sends a one-register
        /// read to address 00 and waits about 300 ms. If a device answers, its address is used to
        /// read four registers, and success there ends the search.
        /// </summary>
        private async void button4_Click(object sender, RoutedEventArgs e)
        {
            查询地址 = -1;
            if (button4.Content.ToString() == "查找设备")
            {
                StopSearch = false;
                button4.Content = "停止";
            }
            else
            {
                StopSearch = true;
                button4.Content = "查找设备";
                return;
            }
            //点击查找后执行以下代码
            //依次遍历查找
            for (int i = 0; i < 3; i++)
            {
                for (int k = 0; k < (comboBox2.Items.Count); k++)
                {
                    for (int j = 0; j <= 2; j++)
                    {
                        //开启串口
                        if (Common.sp1 != null)
                        {
                            Common.sp1.Close();
                            Common.sp1.sp.Dispose();
                        }
                        Common.sp1 = new SerialportHelper(comboBox1.Text,
                                            Convert.ToInt32((comboBox2.Items[k] as ComboBoxItem).Content),
                                            i,
                                            j);
                        var res = Common.sp1.Open();
                        if (res)
                        {
                            Common.sp1.cb = this.DataCallBack;
                            RefreshInfo(0, "串口打开成功："+ comboBox1.Text+","+
                                (comboBox2.Items[k] as ComboBoxItem).Content + "," +
                                (comboBox3.Items[i] as ComboBoxItem).Content + "," +
                                (comboBox4.Items[j] as ComboBoxItem).Content
                                );
                            // Short pause after opening the port before the first query goes out.
                            await Task.Delay(50);
                            // WaitFlag is set before sending, so that a fast reply is matched by
                            // the parser.
                            WaitFlag = "轮询查询";
                            string cmd = "00 03 00 00 00 01";
                            cmd = Common.bucrc(cmd);
                            var res1 = Common.sp1.Send(cmd, 2);
                            if (res1 > 0)
                            {
                                RefreshInfo(1, cmd);
                            }
                            // Checks WaitFlag every 10 ms for at most 30 rounds, roughly 300 ms,
                            // without blocking the UI thread; Quetimer_Elapsed sets the success
                            // value from its own thread.
                            await Task.Run(async () =>
                            {
                                int count = 30;
                                while ((WaitFlag != "轮询查询成功") && (count > 0))
                                {
                                    await Task.Delay(10);
                                    count--;
                                }
                            });
                            if (WaitFlag == "轮询查询成功")
                            {
                                // The address captured from the first reply becomes the slave
                                // address; for example, 7 gives 07 03 00 00 00 04, the same
                                // four-register read as 读取参数Click.
                                cmd = 查询地址.ToString("X2") + " 03 00 00 00 04";
                                cmd = Common.bucrc(cmd);
                                WaitFlag = "读串口信息1";
                                res1 = Common.sp1.Send(cmd, 2);
                                if (res1 > 0)
                                {
                                    RefreshInfo(1, cmd);
                                }
                                await Task.Run(async () =>
                                {
                                    int count = 30;
                                    while ((WaitFlag != "读串口信息1成功") && (count > 0))
                                    {
                                        await Task.Delay(10);
                                        count--;
                                    }
                                });
                                // The parser has already shown the device settings in textBlock1,
                                // so the search only logs success and resets the caption.
                                if (WaitFlag == "读串口信息1成功")
                                {
                                    RefreshInfo(0, "搜索设备成功");
                                    button4.Content = "查找设备";
                                    return;
                                }
                            }
                            if (StopSearch)
                                return;
                        }
                        else
                        {
                            RefreshInfo(0,"串口打开失败");
                        }
                    }
                }
            }
            // Reached only after every combination was tried without a match; shows
            // troubleshooting advice and resets the toggle.
            tipsBorder1.Visibility = Visibility.Visible;
            textBlock1.Text = "该总线上未查询到有设备!\r\n建议您：\r\n1、检查COM口是否正确\r\n2、更换USB转485模块检查通信接线\r\n3、RS485总线上只有一个设备连接\r\n请检查以上几点后再试";
            StopSearch = true;
            button4.Content = "查找设备";
        }
        /// <summary>
        /// Set by the stop branch of button4_Click and read by the running search loop.
        /// </summary>
        bool StopSearch = false;
        /// <summary>
        /// Address taken from the reply to the search query; -1 until one arrives.
        /// </summary>
        int 查询地址 = -1;
        private void button3_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Places the help panel below and to the right of the icon. GetRelativePosition gives the
        /// icon's top-left point in TemperatureGrid coordinates, and the icon's width and height
        /// are added to it.
        /// </summary>
        private void imagetips1_MouseEnter(object sender, MouseEventArgs e)
        {
            Point p = GetRelativePosition(imagetips1, this.TemperatureGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr1;
            tipsBorder.Margin = new Thickness(p.X+ imagetips1.Width, p.Y + imagetips1.Height, 0, 0);
        }
        // 辅助方法：确保具有相同父级
        private Point GetRelativePosition(UIElement element, UIElement ancestor)
        {
            // TransformToAncestor throws InvalidOperationException when ancestor is not an
            // ancestor of element. In that case the error is shown and the origin is returned, so
            // the panel lands at the grid's top-left.
            try
            {
                GeneralTransform transform = element.TransformToAncestor(ancestor);
                return transform.Transform(new Point(0, 0));
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show($"获取位置失败：{ex.Message}");
                return new Point(0, 0);
            }
        }
        private void imagetips1_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Same placement as imagetips1_MouseEnter, using the second tip text.
        /// </summary>
        private void imagetips2_MouseEnter(object sender, MouseEventArgs e)
        {
            Point p = GetRelativePosition(imagetips2, this.TemperatureGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr2;
            tipsBorder.Margin = new Thickness(p.X + imagetips2.Width, p.Y + imagetips2.Height, 0, 0);
        }
        private void imagetips2_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Closes the result panel that the parser and the search open.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            tipsBorder1.Visibility = Visibility.Hidden;
        }

        private void button31_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void textBox2_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Normalises an offset box when focus leaves it. Values from -20 to 20 are kept with one
        /// decimal, so 3.14 becomes 3.1, while out-of-range or unparseable text becomes 0. The
        /// handler works on the sender, so one handler can serve every offset box.
        /// </summary>
        private void P1_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            try
            {
                float value = Convert.ToSingle(tb.Text);
                if (value < -20 || value > 20)
                {
                    tb.Text = "0";
                }
                else
                {
                    tb.Text = value.ToString("0.0");
                }
            }
            catch
            {
                tb.Text = "0";
            }
        }

        /// <summary>
        /// Giving 保存校准 keyboard focus as the pointer reaches it takes focus away from an offset box
        /// being edited. That raises the box's LostFocus before the click reads P1 to P8.
        /// </summary>
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            保存校准.Focus();
            Keyboard.Focus(保存校准);
        }

        /// <summary>
        /// Sends a write-single-register frame (0x06) of 0x005A to register 0x000D at the address
        /// in textBox1, waits one second, and logs success only if the parser has advanced WaitFlag
        /// by then. WaitFlag is cleared afterwards, so later frames are not matched against this
        /// request.
        /// </summary>
        private async void 恢复出厂Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            // For address 1 this gives 01 06 00 0D 00 5A before Common.bucrc processes the text.
            string cmd = ModbusAddr.ToString("X2") + " 06 00 0D 00 5A";
            cmd = Common.bucrc(cmd);
            WaitFlag = "恢复出厂设置";
            if (Common.sp1 == null)return;
            var res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            if (WaitFlag == "恢复出厂设置成功")
            {
                RefreshInfo(0, "恢复出厂设置成功");
            }
            WaitFlag = "";
        }

        /// <summary>
        /// Loaded can fire more than once when the control is reattached to the tree; the Contains
        /// check keeps the paragraph from being added twice.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            paragraph.Margin = new Thickness(0);
            paragraph.LineHeight = 25;
            Run r = new Run("");
            InfoStr = "";
            paragraph.Inlines.Add(r);
            if (!this.richTextBox1.Document.Blocks.Contains(paragraph))
                this.richTextBox1.Document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Same pattern as 恢复出厂Click, but writes 0x005A to register 0x000E.
        /// </summary>
        private async void 重启Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 06 00 0E 00 5A";
            cmd = Common.bucrc(cmd);
            WaitFlag = "重启";
            if (Common.sp1 == null) return;
            var res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            if (WaitFlag == "重启成功")
            {
                RefreshInfo(0, "重启成功");
            }
            WaitFlag = "";
        }

        /// <summary>
        /// Reads four registers from 0 at the address in textBox1. The parser fills textBlock1
        /// directly, so this method only logs the send and clears WaitFlag after one second.
        /// </summary>
        private async void 读取参数Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 03 00 00 00 04";
            cmd = Common.bucrc(cmd);
            WaitFlag = "读取参数";
            if (Common.sp1 == null) return;
            var res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            WaitFlag = "";
        }

        /// <summary>
        /// Checks that the new address in numericUpDown1 is between 1 and 247 and that the current
        /// address parses. It then writes four registers from 0 with function 0x10: the new
        /// address, the baud index from comboBox7, the stop index from comboBox5 and the parity
        /// index from comboBox6, each as 00 plus one byte. On success it copies the new address
        /// into textBox1 and sends the restart write to it, reporting the outcome in lbtips;
        /// otherwise lbtips shows a timeout.
        /// </summary>
        private async void 设置Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int nAddr = Convert.ToInt32(numericUpDown1.Text.Trim());
                if (nAddr < 1 || nAddr > 247)
                {
                    MessageBox.Show("设备地址从1到247");
                    return;
                }
            }
            catch
            {
                MessageBox.Show("请填写正确的设备地址，填整数");
                return;
            }
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            if (Common.sp1 == null) return;
            // The header holds start register 0, count 4 and 08 data bytes. With current address
            // 1, new address 5 and all indexes 0, the full text is 01 10 00 00 00 04 08 00 05 00
            // 00 00 00 00 00.
            string cmd = ModbusAddr.ToString("X2") + " 10 00 00 00 04 08 ";
            //新地址、波特率、停止位、校验位
            string paddr = "00 "+ Convert.ToInt32(numericUpDown1.Text.Trim()).ToString("X2");
            string pBaudRateIndex = "00 " + comboBox7.SelectedIndex.ToString("X2");
            int stopIndex = comboBox5.SelectedIndex;
            // Combo index 2 is sent as 3, which getStop maps to 1.5 when the settings are read
            // back.
            if (stopIndex == 2)
                stopIndex=3;
            string pStopIndex = "00 " + stopIndex.ToString("X2");
            string pParityIndex = "00 " + comboBox6.SelectedIndex.ToString("X2");
            cmd = cmd+paddr+" "+pBaudRateIndex+" "+pStopIndex+" "+pParityIndex;
            cmd = Common.bucrc(cmd);
            WaitFlag = "设置串口信息";
            lbtips.Visibility = Visibility.Visible;
            lbtips.Content = "设置串口信息";
            var res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            if (WaitFlag == "设置串口信息成功")
            {
                RefreshInfo(0, "设置串口信息成功");
                //同时重启设备

                //更改左上角地址为新的
                textBox1.Text = numericUpDown1.Text.Trim();
                await Task.Delay(1000);
                lbtips.Content = "设备重启中...";
                try
                {
                    // The restart goes to the address just copied into textBox1; if that text
                    // fails to parse, address 1 is used.
                    ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
                }
                catch
                {
                    ModbusAddr = 1;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 0E 00 5A";
                cmd = Common.bucrc(cmd);
                WaitFlag = "重启";
                if (Common.sp1 == null) return;
                res = Common.sp1.Send(cmd, 2);
                if (res > 0)
                {
                    RefreshInfo(1, cmd);
                }
                // Waits two seconds for the restart echo, then reports success or a timeout in
                // lbtips.
                await Task.Delay(2000);
                if (WaitFlag == "重启成功")
                {
                    RefreshInfo(0, "重启成功");
                    lbtips.Content = "设备重启成功";
                }
                else
                {
                    lbtips.Content = "设备重启超时";
                }
                await Task.Delay(2000);
                lbtips.Visibility = Visibility.Hidden;
            }
            else
            {
                lbtips.Visibility = Visibility.Visible;
                lbtips.Content = "设置串口信息超时";
                await Task.Delay(3000);
                lbtips.Visibility = Visibility.Hidden;
            }
            WaitFlag = "";
        }

        private void 读温度Click(object sender, MouseButtonEventArgs e)
        {
            读温度方法();
        }
        /// <summary>
        /// Requests 16 registers from 0x0050, the 32 bytes the parser splits into eight channel
        /// values. Display happens in Quetimer_Elapsed, and WaitFlag is cleared after one second.
        /// </summary>
        private async void 读温度方法()
        {
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 03 00 50 00 10";
            cmd = Common.bucrc(cmd);
            WaitFlag = "读温度";
            if (Common.sp1 == null) return;
            var res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            WaitFlag = "";
        }

        /// <summary>
        /// Builds a function-0x10 write of eight registers from 0x0010 (16 data bytes), one encoded
        /// offset per box P1 to P8, and logs success if the echo arrives within one second.
        /// </summary>
        private async void 保存校准_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 10 00 10 00 08 10 ";
            cmd = cmd+float2Hex(P1.Text) + " " + float2Hex(P2.Text) + " " + float2Hex(P3.Text) + " " + 
                float2Hex(P4.Text) + " " + float2Hex(P5.Text) + " " + float2Hex(P6.Text) + " " +
                float2Hex(P7.Text) + " " + float2Hex(P8.Text);
            cmd = Common.bucrc(cmd);
            WaitFlag = "校准配置";
            if (Common.sp1 == null) return;
            var res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            if (WaitFlag == "校准配置成功")
            {
                RefreshInfo(0, "校准配置成功");
            }
            WaitFlag = "";
        }
        /// <summary>
        /// Encodes an offset as a 16-bit value in tenths, with the top hex digit 8 as the sign, the
        /// format the 读校准 parser decodes. -6.7 becomes -67; its magnitude 67 is 0043, the sign
        /// makes it 8043, and Common.insertSpace then splits it. 12.3 gives 007B. Text that fails
        /// to parse returns 00 00. The ±20 limit in P1_LostFocus keeps the magnitude at most 200
        /// (00C8), so the replaced first digit is always 0.
        /// </summary>
        public string float2Hex(string floatstr)
        {
            string res = "00 00";
            try
            {
                float a = Convert.ToSingle(floatstr);
                int c= Convert.ToInt32(a * 10);
                res = Math.Abs(c).ToString("X4");
                if (a<0)
                {
                    res = "8" + res.Substring(1, 3);
                }
                res = Common.insertSpace(res, 2);
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Reads eight registers from 0x0010; the parser fills P1 to P8 with the decoded offsets.
        /// </summary>
        private async void 读校准Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 03 00 10 00 08";
            cmd = Common.bucrc(cmd);
            WaitFlag = "读校准";
            if (Common.sp1 == null) return;
            var res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            WaitFlag = "";
        }
        /// <summary>
        /// True while the polling checkbox is ticked; unticking clears it, which ends the loop.
        /// </summary>
        bool CircleChecked = false;
        int CircleRound = 0;  //每次勾选加一，旧的轮询见到后退出
        /// <summary>
        /// Starts periodic temperature reads when ticked, after checking that the port is open and
        /// the address parses. The interval from CircleTime must be 300 to 20000 ms; otherwise it
        /// is reset to 300. Each tick increments CircleRound, and the new loop keeps its own round.
        /// When the box is ticked again, an older loop sees a newer round and exits instead of
        /// running alongside.
        /// </summary>
        private void CircleCheck_Click(object sender, RoutedEventArgs e)
        {
            if (CircleCheck.IsChecked == true)
            {
                CircleChecked = true;
                if (Common.sp1 == null || !Common.sp1.GetStatus())
                {
                    MessageBox.Show("请先打开串口");
                    CircleCheck.IsChecked = false;
                }
                else
                {
                    try
                    {
                        ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
                    }
                    catch
                    {
                        MessageBox.Show("左上串口设置请填写正确的modbus地址");
                        CircleCheck.IsChecked = false;
                        return;
                    }
                    try
                    {
                        int interval = Convert.ToInt32(CircleTime.Text);
                        if (interval < 300 || interval > 20000)
                        {
                            CircleTime.Text = "300";
                        }
                    }
                    catch
                    {
                        CircleTime.Text = "300";
                    }
                    int intervel = Convert.ToInt32(CircleTime.Text);
                    string cmd = "";
                    int round = ++CircleRound;
                    // The loop runs on a thread-pool thread: it sends the 0x0050 read, waits the
                    // interval and clears WaitFlag, and Quetimer_Elapsed shows the replies.
                    // ModbusAddr is read on every pass, so another handler that reparses textBox1
                    // changes the polled address.
                    Task.Run(async () =>
                    {
                        while (CircleChecked && round == CircleRound)
                        {
                            cmd = ModbusAddr.ToString("X2") + " 03 00 50 00 10";
                            cmd = Common.bucrc(cmd);
                            WaitFlag = "读温度";
                            var res = Common.sp1.Send(cmd, 2);
                            if (res > 0)
                            {
                                RefreshInfo(1, cmd);
                            }
                            await Task.Delay(intervel);
                            WaitFlag = "";
                        }
                    });
                }
            }
            else
            {
                CircleChecked =false;
            }
        }

        /// <summary>
        /// Same placement as the other help icons, with a larger panel for the longer offset text.
        /// </summary>
        private void imagetips3_MouseEnter(object sender, MouseEventArgs e)
        {
            Point p = GetRelativePosition(imagetips3, this.TemperatureGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 170;
            tipsBorder.Width = 360;
            textBlock.Text = tipstr3;
            tipsBorder.Margin = new Thickness(p.X + imagetips3.Width, p.Y + imagetips3.Height, 0, 0);
        }

        private void imagetips3_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Hidden;
        }
    }
}
