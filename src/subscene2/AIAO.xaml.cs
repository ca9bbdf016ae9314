/*
 * Runs a WPF panel that talks to a serial module over Modbus: it opens a port, builds hex command
 * frames, sends them through Common.sp1, and shows the replies on eight output sliders, eight
 * input labels and eight offset boxes. Replies arrive in DataCallBack, which rebuilds split frames
 * and pushes them onto two queues. A 10 ms timer drains the frame queue and parses each frame by
 * the shared WaitFlag string, while a background task drains the log queue into RefreshInfo. Each
 * request sets WaitFlag to a request name, sends, waits a fixed time, then checks whether the
 * parser rewrote the flag to that name plus 成功, sometimes followed by |value. Log text gathers in
 * InfoStr under lockobj, and a 100 ms dispatcher timer moves it into the rich text box.
 */
using TalleRel.UC;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using 卡轨式温湿度上位机;

namespace TalleRel.SubScene2
{
    /// <summary>
    /// AIAO.xaml 的交互逻辑
    /// </summary>
    public partial class AIAO : UserControl
    {
        /// <summary>
        /// Dispatcher timer that moves pending log text from InfoStr into the rich text box. The
        /// constructor creates it, and it keeps running for the life of the control.
        /// </summary>
        System.Windows.Threading.DispatcherTimer TimerRefreshInfo;
        /// <summary>
        /// Fills the port list and sets up the eight output sliders with a 0 to 10 V range and
        /// shared read/write callbacks. It then starts the three workers the rest of the class
        /// relies on: the frame-parser timer, the log-draining task and the UI log timer.
        /// </summary>
        public AIAO()
        {
            InitializeComponent();
            comboBox1.Items.Clear();
            // Port names are sorted so the list order is stable. Plain string order puts COM10
            // before COM3.
            List<string> port = System.IO.Ports.SerialPort.GetPortNames().ToList();
            port.Sort();
            foreach (string p in port)
            {
                comboBox1.Items.Add(p);
            }
            // With no ports, nothing is selected and comboBox1.Text stays empty for later open
            // attempts.
            if (comboBox1.Items.Count > 0)
            {
                comboBox1.SelectedIndex = 0;
            }
            //AI
            out1.Init("AO_1", 0, 10, "V");
            // Every slider starts with the same 0 to 10 V range. RadioButton_Click later
            // re-initialises all eight together when the range changes.
            out2.Init("AO_2", 0, 10, "V");
            out3.Init("AO_3", 0, 10, "V");
            out4.Init("AO_4", 0, 10, "V");
            out5.Init("AO_5", 0, 10, "V");
            out6.Init("AO_6", 0, 10, "V");
            out7.Init("AO_7", 0, 10, "V");
            out8.Init("AO_8", 0, 10, "V");
            // Both callbacks are shared by all eight sliders. onReadUp and onSetUp tell them apart
            // by comparing the passed reference with out1 to out8.
            out1.onReadUp = onReadUp;
            out2.onReadUp = onReadUp;
            out3.onReadUp = onReadUp;
            out4.onReadUp = onReadUp;
            out5.onReadUp = onReadUp;
            out6.onReadUp = onReadUp;
            out7.onReadUp = onReadUp;
            out8.onReadUp = onReadUp;
            out1.onSetUp = onSetUp;
            out2.onSetUp = onSetUp;
            out3.onSetUp = onSetUp;
            out4.onSetUp = onSetUp;
            out5.onSetUp = onSetUp;
            out6.onSetUp = onSetUp;
            out7.onSetUp = onSetUp;
            out8.onSetUp = onSetUp;
            //缓冲区的数据读取
            System.Timers.Timer Quetimer = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so Quetimer_Elapsed must
            // reach UI controls through Dispatcher.Invoke. The 10 ms interval limits how long a
            // received frame waits before WaitFlag is updated.
            Quetimer.Interval = 10;
            Quetimer.Elapsed += Quetimer_Elapsed;
            Quetimer.Start();
            //打印
            Task PrintTask = new Task(() =>
            {
                // Runs for the life of the process with no exit condition, polling every 2 ms. Log
                // entries that DataCallBack queues from the serial side are turned into text here,
                // not on the receive path.
                while (true)
                {
                    System.Threading.Thread.Sleep(2);
                    if (que1.TryDequeue(out QueMode DeQue))
                    {
                        // RefreshInfo takes lockobj, so this task and the UI timer never touch
                        // InfoStr at the same time.
                        RefreshInfo(DeQue.type, DeQue.msg);
                    }
                }
            });
            PrintTask.Start();
            //界面刷新
            TimerRefreshInfo = new System.Windows.Threading.DispatcherTimer();
            // Log text can lag serial traffic by up to about 100 ms, because entries reach the
            // screen only on these ticks.
            TimerRefreshInfo.Interval = TimeSpan.FromMilliseconds(100);
            TimerRefreshInfo.Tick += TimerRefreshInfo_Tick;
            TimerRefreshInfo.IsEnabled = true;
            // Makes sure UserControl_Loaded has a document to add the shared paragraph to.
            if (richTextBox1.Document == null)
            {
                richTextBox1.Document = new FlowDocument();
            }
        }

        /// <summary>
        /// Runs on the UI thread. Under lockobj it moves the whole batched InfoStr into one Run, so
        /// text that other threads appended between ticks lands as a single inline.
        /// </summary>
        private void TimerRefreshInfo_Tick(object sender, EventArgs e)
        {
            lock (lockobj)
            {
                if (InfoStr != "")
                {
                    Run run = new Run(InfoStr);
                    InfoStr = "";
                    paragraph.Inlines.Add(run);
                    richTextBox1.ScrollToEnd();
                    // Caps the log at 5000 inlines. Once that is exceeded, everything is cleared
                    // at once, including the run just added, so the box starts again empty.
                    if (paragraph.Inlines.Count > 5000)
                    {
                        paragraph.Inlines.Clear();
                    }
                }
            }
        }

        #region tips
        /// <summary>
        /// Help texts for the four hover icons. Each imagetipsN_MouseEnter handler puts one of them
        /// into textBlock inside the shared tipsBorder.
        /// </summary>
        string tipstr1 = "串口通信参数：上位机和模块之间能正常通信的参数，通信参数的站地址、波特率、校验位、停止位必须保证完全相同才能正常建立通信。";
        string tipstr2 = "参数设置：上位机已经和模块能正常通信，需要修改模块的通信参数，比如更改模块的站地址、波特率、校验位、停止位。";
        string tipstr3 = "无开关量输入时显示为灰白色，有开关量输入时显示为绿色";
        string tipstr4 = "开关量（继电器）输出状态：\r\n若为ON，则继电器COM与NC断开，COM与NO闭合，继电器为动作状态。\r\n若为OFF，则继电器COM与NC闭合，COM与NO断开，继电器为未动作状态。";

        #endregion
        /// <summary>
        /// Pending log text. RefreshInfo appends to it and TimerRefreshInfo_Tick empties it, both
        /// only under lockobj.
        /// </summary>
        string InfoStr = "";
        /// <summary>
        /// Device address used in the command frames. Most handlers re-read it from textBox1 before
        /// sending, and it is formatted as two hex digits, e.g. 17 becomes 11.
        /// </summary>
        int ModbusAddr = 1;
        /// <summary>
        /// Request/reply handshake shared by the UI thread, the parser timer and thread-pool
        /// polling loops. A sender stores a request name, the parser replaces it with the name plus
        /// 成功 (and sometimes |value), and the sender resets it to empty. Only one request can be
        /// pending: a new request overwrites the flag, and a reply parsed after the reset matches
        /// no branch and is dropped.
        /// </summary>
        string WaitFlag = "";
        /// <summary>
        /// Complete reply frames from DataCallBack, consumed by Quetimer_Elapsed.
        /// </summary>
        ConcurrentQueue<byte[]> que = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Received-frame log entries (type 2) from DataCallBack, consumed by the print task
        /// started in the constructor.
        /// </summary>
        ConcurrentQueue<QueMode> que1 = new ConcurrentQueue<QueMode>();
        object lockobj = new object();
        int xAddr = 0;
        int xBaudRateIndex = -1;
        int xParityIndex = -1;
        /// <summary>
        /// The single paragraph that holds the whole log. UserControl_Loaded adds it to the
        /// document once.
        /// </summary>
        Paragraph paragraph = new Paragraph();
        //打印
        private void Quetimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Drains every queued frame on each tick. Each frame is checked only against the
            // branch for the current WaitFlag, so whatever request is pending at parse time
            // decides how the frame is read.
            while (que.TryDequeue(out byte[] data))
            {
                // The shared empty catch below absorbs index errors, so a frame too short for the
                // bytes a branch reads is skipped without changing WaitFlag.
                try
                {
                    // Any frame received while this flag is set clears it.
                    if (WaitFlag == "读数据")
                    {
                        if (data[1] == 0x03 && data[2] == 0x04)
                        {
                        }
                        WaitFlag = "";
                    }
                    //恢复出厂设置
                    else if (WaitFlag == "恢复出厂设置")
                    {
                        // Accepts only an exact echo of the frame 恢复出厂Click sends: function 06,
                        // register 00 0D, value 00 5A.
                        if (data[1] == 0x06 && data[2] == 0x00 && data[3] == 0x0D && data[4] == 0x00 && data[5] == 0x5A)
                        {
                            WaitFlag = "恢复出厂设置成功";
                        }
                    }
                    //重启
                    else if (WaitFlag == "重启")
                    {
                        // Matches the echo of the frame built by 重启Click and by the restart step
                        // at the end of 设置Click.
                        if (data[1] == 0x06 && data[2] == 0x00 && data[3] == 0x0E && data[4] == 0x00 && data[5] == 0x5A)
                        {
                            WaitFlag = "重启成功";
                        }
                    }
                    //读取参数
                    else if (WaitFlag == "读取参数")
                    {
                        // A function 03 reply with byte count 4 carries two registers. data[3..4]
                        // is the address register, data[5] is not read, and data[6] is the
                        // settings byte, whose bits split into stop (7-6), parity (5-4) and baud
                        // code (3-0).
                        if (data[1] == 0x03 && data[2] == 0x04)
                        {
                            //地址
                            string AddrStr = Common.ByteToHex(new byte[] { data[3], data[4] });
                            // The hex text of the two address bytes is parsed as one number, e.g.
                            // bytes 00 11 give 17.
                            int Addr = Convert.ToInt32(AddrStr.Replace(" ", ""), 16);
                            //设置
                            string strbin = Convert.ToString(data[6], 2).PadLeft(8, '0');
                            //波特率
                            int baudRate = getBaudRate(strbin.Substring(4, 4));
                            // strbin is the settings byte as eight binary digits. For example,
                            // 0x13 gives 00010011: stop 00 is 1, parity 01 is Odd and baud code
                            // 0011 is 9600.
                            float stop = getStop(strbin.Substring(0, 2));
                            string parity = getParity(strbin.Substring(2, 2));
                            // This branch sets no success flag, so the dialog is the only sign the
                            // read worked. 读取参数Click clears WaitFlag after its fixed wait.
                            this.Dispatcher.Invoke(() =>
                            {
                                textBlock1.Text = "读取成功\n地址：" + Addr.ToString() + "\n波特率：" + baudRate.ToString() + "\n停止位：" + stop.ToString() + "\n校验位：" + parity;
                                tipsBorder1.Visibility = Visibility.Visible;
                            });
                        }
                    }
                    //读串口信息1
                    else if (WaitFlag == "读串口信息1")
                    {
                        // Same decoding as 读取参数, used by the device search in button4_Click, which
                        // polls WaitFlag for 读串口信息1成功.
                        if (data[1] == 0x03 && data[2] == 0x04)
                        {
                            //地址
                            string AddrStr = Common.ByteToHex(new byte[] { data[3], data[4] });
                            int Addr = Convert.ToInt32(AddrStr.Replace(" ", ""), 16);
                            //设置
                            string strbin = Convert.ToString(data[6], 2).PadLeft(8, '0');
                            //波特率
                            int baudRate = getBaudRate(strbin.Substring(4, 4));
                            float stop = getStop(strbin.Substring(0, 2));
                            string parity = getParity(strbin.Substring(2, 2));

                            this.Dispatcher.Invoke(() =>
                            {
                                textBlock1.Text = "读取成功\n地址：" + Addr.ToString() + "\n波特率：" + baudRate.ToString() + "\n停止位：" + stop.ToString() + "\n校验位：" + parity;
                                tipsBorder1.Visibility = Visibility.Visible;
                            });
                            // Set only after the dialog update has run, because Dispatcher.Invoke
                            // blocks until the UI thread has executed it.
                            WaitFlag = "读串口信息1成功";
                        }
                    }
                    //设置串口信息
                    else if (WaitFlag == "设置串口信息")
                    {
                        // Checks a function 10 reply for start-address low byte 00 and quantity
                        // low byte 02. This matches the two-register write built in 设置Click.
                        if (data[1] == 0x10 && data[3] == 0x00 && data[5] == 0x02)
                        {
                            WaitFlag = "设置串口信息成功";
                        }
                        else
                        {
                            // Any other frame shows a failure note for 3 s. The Task from the
                            // async lambda is discarded, so this thread carries on parsing while
                            // the note stays on screen.
                            _ = this.Dispatcher.Invoke(async () =>
                            {
                                lbtips.Visibility = Visibility.Visible;
                                lbtips.Content = "设置串口信息失败";
                                await Task.Delay(3000);
                                lbtips.Visibility = Visibility.Collapsed;
                            });
                        }
                    }
                    //读温度
                    else if (WaitFlag == "读温度")
                    {
                        // Byte count 0x20 means 32 data bytes, read as eight 4-byte values at
                        // data[3 + 4i]. Common.HexToFloat turns each into a number printed with
                        // three decimals.
                        if (data[1] == 0x03 && data[2] == 0x20)
                        {
                            List<string> vs = new List<string>();
                            for (int i = 0; i < 8; i++)
                            {
                                string str = Common.HexToFloat(Common.ByteToHex(new byte[] { data[3 + i * 4], data[4 + i * 4], data[5 + i * 4], data[6 + i * 4] })).ToString("0.000");
                                vs.Add(str);
                            }
                            this.Dispatcher.Invoke(() =>
                            {
                            });
                        }
                    }
                    //校准配置
                    else if (WaitFlag == "校准配置")
                    {
                        if (data[1] == 0x10 && data[3] == 0x10 && data[5] == 0x08)
                        {
                            WaitFlag = "校准配置成功";
                        }
                    }
                    //读校准
                    else if (WaitFlag == "读校准")
                    {
                        // Byte count 0x10 gives eight 2-byte registers at data[3 + 2i].
                        if (data[1] == 0x03 && data[2] == 0x10)
                        {
                            List<string> vs = new List<string>();
                            for (int i = 0; i < 8; i++)
                            {
                                // Each register becomes hex text, which the following lines split
                                // into a sign and a magnitude.
                                string str = Common.ByteToHex(new byte[] { data[3 + i * 2], data[4 + i * 2] });
                                string symbol = "";
                                // A leading hex digit of exactly 8 becomes a minus sign, and the
                                // remaining digits are the magnitude in tenths. For example, bytes
                                // 80 0A give -1 and 00 19 give 2.5. Any other leading digit stays
                                // part of the magnitude.
                                if (str.Substring(0, 1) == "8")
                                {
                                    symbol = "-";
                                }
                                float value2 = (Convert.ToInt32("0" + str.Substring(1).Replace(" ", ""), 16) / 10f);
                                vs.Add(symbol + value2.ToString());
                            }
                            this.Dispatcher.Invoke(() =>
                            {

                            });
                        }
                    }
                    //轮询查找
                    else if (WaitFlag == "轮询查询")
                    {
                        // The search query asks for one register (byte count 2). The answering
                        // device's own address is taken from data[0] and kept in 查询地址 for the
                        // follow-up read.
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            查询地址 = Convert.ToInt32(data[0]);
                            WaitFlag = "轮询查询成功";
                        }
                    }
                    //读输入
                    else if (WaitFlag == "读输入")
                    {
                        // Reply to the eight-register read sent by CircleCheck_Click. The whole
                        // decode runs on the UI thread because it writes labels and reads the LC
                        // selections.
                        if (data[1] == 0x03 && data[2] == 0x10)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                // Reversing the frame lets BitConverter, on a little-endian host,
                                // read each register big-endian. In a 21-byte reply, reversed
                                // offset 16 covers data[4] and data[3] (register 1), and offset 2
                                // covers data[18] and data[17] (register 8), skipping the two
                                // trailing bytes.
                                int s1 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 16);
                                int s2 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 14);
                                int s3 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 12);
                                int s4 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 10);
                                int s5 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 8);
                                int s6 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 6);
                                int s7 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 4);
                                int s8 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                                // Index 0 of each LC box shows the raw signed value. Any other
                                // index divides by 1000 with two decimals, e.g. 1234 shows 1.23
                                // and -500 shows -0.50.
                                if (LC1.SelectedIndex == 0)
                                {
                                    SS1.Content = s1.ToString();
                                }
                                else
                                {
                                    SS1.Content = (Convert.ToDecimal(s1) / 1000).ToString("0.00");
                                }
                                if (LC2.SelectedIndex == 0)
                                {
                                    SS2.Content = s2.ToString();
                                }
                                else
                                {
                                    SS2.Content = (Convert.ToDecimal(s2) / 1000).ToString("0.00");
                                }
                                if (LC3.SelectedIndex == 0)
                                {
                                    SS3.Content = s3.ToString();
                                }
                                else
                                {
                                    SS3.Content = (Convert.ToDecimal(s3) / 1000).ToString("0.00");
                                }
                                if (LC4.SelectedIndex == 0)
                                {
                                    SS4.Content = s4.ToString();
                                }
                                else
                                {
                                    SS4.Content = (Convert.ToDecimal(s4) / 1000).ToString("0.00");
                                }
                                if (LC5.SelectedIndex == 0)
                                {
                                    SS5.Content = s5.ToString();
                                }
                                else
                                {
                                    SS5.Content = (Convert.ToDecimal(s5) / 1000).ToString("0.00");
                                }
                                if (LC6.SelectedIndex == 0)
                                {
                                    SS6.Content = s6.ToString();
                                }
                                else
                                {
                                    SS6.Content = (Convert.ToDecimal(s6) / 1000).ToString("0.00");
                                }
                                if (LC7.SelectedIndex == 0)
                                {
                                    SS7.Content = s7.ToString();
                                }
                                else
                                {
                                    SS7.Content = (Convert.ToDecimal(s7) / 1000).ToString("0.00");
                                }
                                if (LC8.SelectedIndex == 0)
                                {
                                    SS8.Content = s8.ToString();
                                }
                                else
                                {
                                    SS8.Content = (Convert.ToDecimal(s8) / 1000).ToString("0.00");
                                }
                            });
                        }
                    }
                    //读输出
                    else if (WaitFlag == "读输出")
                    {
                        // Same register layout as 读输入, but the values go to the sliders divided by
                        // 1000 with one decimal, e.g. 5000 shows 5.0.
                        if (data[1] == 0x03 && data[2] == 0x10)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                int s1 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 16);
                                int s2 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 14);
                                int s3 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 12);
                                int s4 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 10);
                                int s5 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 8);
                                int s6 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 6);
                                int s7 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 4);
                                int s8 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                                out1.SetTextBox((Convert.ToDecimal(s1) / 1000).ToString("0.0"));
                                out2.SetTextBox((Convert.ToDecimal(s2) / 1000).ToString("0.0"));
                                out3.SetTextBox((Convert.ToDecimal(s3) / 1000).ToString("0.0"));
                                out4.SetTextBox((Convert.ToDecimal(s4) / 1000).ToString("0.0"));
                                out5.SetTextBox((Convert.ToDecimal(s5) / 1000).ToString("0.0"));
                                out6.SetTextBox((Convert.ToDecimal(s6) / 1000).ToString("0.0"));
                                out7.SetTextBox((Convert.ToDecimal(s7) / 1000).ToString("0.0"));
                                out8.SetTextBox((Convert.ToDecimal(s8) / 1000).ToString("0.0"));
                            });
                        }
                        else
                        {
                            // Any frame that is not a 16-byte read reply while this flag is set is
                            // logged with the not-supported message.
                            RefreshInfo(0, "当前产品不支持开关量输出");
                        }
                    }
                    //读输出1
                    else if (WaitFlag == "读输出1")
                    {
                        // Single-register reply (byte count 2). Reversed offset 2 covers data[4]
                        // and data[3], so the register is read big-endian, e.g. 13 88 gives 5000.
                        // The value goes back to onReadUp after the | in WaitFlag.
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                            WaitFlag = "读输出1成功|" + s1.ToString();
                        }
                    }
                    //读输出2
                    else if (WaitFlag == "读输出2")
                    {
                        // Same single-register decode for channel 2. Channels 3 to 8 below repeat
                        // it, each with its own flag name.
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s2 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                            WaitFlag = "读输出2成功|" + s2.ToString();
                        }
                    }
                    //读输出3
                    else if (WaitFlag == "读输出3")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s3 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                            WaitFlag = "读输出3成功|" + s3.ToString();
                        }
                    }
                    //读输出4
                    else if (WaitFlag == "读输出4")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s4 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                            WaitFlag = "读输出4成功|" + s4.ToString();
                        }
                    }
                    //读输出5
                    else if (WaitFlag == "读输出5")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s5 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                            WaitFlag = "读输出5成功|" + s5.ToString();
                        }
                    }
                    //读输出6
                    else if (WaitFlag == "读输出6")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s6 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                            WaitFlag = "读输出6成功|" + s6.ToString();
                        }
                    }
                    //读输出7
                    else if (WaitFlag == "读输出7")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s7 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                            WaitFlag = "读输出7成功|" + s7.ToString();
                        }
                    }
                    //读输出8
                    else if (WaitFlag == "读输出8")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s8 = System.BitConverter.ToInt16(data.Reverse().ToArray(), 2);
                            WaitFlag = "读输出8成功|" + s8.ToString();
                        }
                    }
                    //写输出1
                    else if (WaitFlag == "写输出1")
                    {
                        // A write reply is accepted on the function code alone. The register and
                        // value are not compared with what was sent; channels 2 to 8 below do the
                        // same.
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写输出1成功";
                        }
                    }
                    //写输出2
                    else if (WaitFlag == "写输出2")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写输出2成功";
                        }
                    }
                    //写输出3
                    else if (WaitFlag == "写输出3")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写输出3成功";
                        }
                    }
                    //写输出4
                    else if (WaitFlag == "写输出4")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写输出4成功";
                        }
                    }
                    //写输出5
                    else if (WaitFlag == "写输出5")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写输出5成功";
                        }
                    }
                    //写输出6
                    else if (WaitFlag == "写输出6")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写输出6成功";
                        }
                    }
                    //写输出7
                    else if (WaitFlag == "写输出7")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写输出7成功";
                        }
                    }
                    //写输出8
                    else if (WaitFlag == "写输出8")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写输出8成功";
                        }
                    }
                    //读偏移1
                    else if (WaitFlag == "读偏移1")
                    {
                        // The offset register is decoded from data[3] and data[4] by
                        // Common.BytesToSigned15Bit. It is returned as text after the | so
                        // OffsetRead can put it in its PY box.
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = Common.BytesToSigned15Bit(data[3], data[4]);
                            WaitFlag = "读偏移1成功|" + s1.ToString();
                        }
                    }
                    //读偏移2
                    else if (WaitFlag == "读偏移2")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = Common.BytesToSigned15Bit(data[3], data[4]);
                            WaitFlag = "读偏移2成功|" + s1.ToString();
                        }
                    }
                    //读偏移3
                    else if (WaitFlag == "读偏移3")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = Common.BytesToSigned15Bit(data[3], data[4]);
                            WaitFlag = "读偏移3成功|" + s1.ToString();
                        }
                    }
                    //读偏移4
                    else if (WaitFlag == "读偏移4")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = Common.BytesToSigned15Bit(data[3], data[4]);
                            WaitFlag = "读偏移4成功|" + s1.ToString();
                        }
                    }
                    //读偏移5
                    else if (WaitFlag == "读偏移5")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = Common.BytesToSigned15Bit(data[3], data[4]);
                            WaitFlag = "读偏移5成功|" + s1.ToString();
                        }
                    }
                    //读偏移6
                    else if (WaitFlag == "读偏移6")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = Common.BytesToSigned15Bit(data[3], data[4]);
                            WaitFlag = "读偏移6成功|" + s1.ToString();
                        }
                    }
                    //读偏移7
                    else if (WaitFlag == "读偏移7")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = Common.BytesToSigned15Bit(data[3], data[4]);
                            WaitFlag = "读偏移7成功|" + s1.ToString();
                        }
                    }
                    //读偏移8
                    else if (WaitFlag == "读偏移8")
                    {
                        if (data[1] == 0x03 && data[2] == 0x02)
                        {
                            int s1 = Common.BytesToSigned15Bit(data[3], data[4]);
                            WaitFlag = "读偏移8成功|" + s1.ToString();
                        }
                    }
                    //写偏移1
                    else if (WaitFlag == "写偏移1")
                    {
                        // As with the output writes, any function 06 reply marks the offset write
                        // as done.
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写偏移1成功";
                        }
                    }
                    //写偏移2
                    else if (WaitFlag == "写偏移2")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写偏移2成功";
                        }
                    }
                    //写偏移3
                    else if (WaitFlag == "写偏移3")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写偏移3成功";
                        }
                    }
                    //写偏移4
                    else if (WaitFlag == "写偏移4")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写偏移4成功";
                        }
                    }
                    //写偏移5
                    else if (WaitFlag == "写偏移5")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写偏移5成功";
                        }
                    }
                    //写偏移6
                    else if (WaitFlag == "写偏移6")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写偏移6成功";
                        }
                    }
                    //写偏移7
                    else if (WaitFlag == "写偏移7")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写偏移7成功";
                        }
                    }
                    //写偏移8
                    else if (WaitFlag == "写偏移8")
                    {
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "写偏移8成功";
                        }
                    }
                    //设置DO
                    else if (WaitFlag == "设置DO")
                    {
                        // Reply to the relay write from UcSwitchOutClick, which polls for 设置DO成功.
                        if (data[1] == 0x06)
                        {
                            WaitFlag = "设置DO成功";
                        }
                    }
                }
                catch { }
            }
        }

        #region 串口通信参数
        /// <summary>
        /// Maps the four-bit baud code from the settings byte to a rate. Codes 0000 to 0111 run
        /// from 1200 to 115200, and any other code (1000 to 1111) also gives 115200.
        /// </summary>
        private int getBaudRate(string index)
        {
            int baudRate = 9600;
            switch (index)
            {
                case "0000":
                    baudRate = 1200;
                    break;
                case "0001":
                    baudRate = 2400;
                    break;
                case "0010":
                    baudRate = 4800;
                    break;
                case "0011":
                    baudRate = 9600;
                    break;
                case "0100":
                    baudRate = 19200;
                    break;
                case "0101":
                    baudRate = 38400;
                    break;
                case "0110":
                    baudRate = 57600;
                    break;
                case "0111":
                    baudRate = 115200;
                    break;
                default:
                    baudRate = 115200;
                    break;
            }
            return baudRate;
        }

        /// <summary>
        /// Inverse of getBaudRate for combo indices 0 to 7, e.g. index 4 gives 0100 (19200). An
        /// index outside that range, such as -1 when nothing is selected, gives 0011.
        /// </summary>
        private string setBaudRate(int index)
        {
            string baudRate = "0011";
            if (index == 0)
            {
                baudRate = "0000";
            }
            else if (index == 1)
            {
                baudRate = "0001";
            }
            else if (index == 2)
            {
                baudRate = "0010";
            }
            else if (index == 3)
            {
                baudRate = "0011";
            }
            else if (index == 4)
            {
                baudRate = "0100";
            }
            else if (index == 5)
            {
                baudRate = "0101";
            }
            else if (index == 6)
            {
                baudRate = "0110";
            }
            else if (index == 7)
            {
                baudRate = "0111";
            }
            return baudRate;
        }


        /// <summary>
        /// Two-bit stop field: 10 is 2, 01 is 1.5, and both 00 and 11 read as 1.
        /// </summary>
        private float getStop(string index)
        {
            float stop = 1;
            if (index == "00" || index == "11")
            {
                stop = 1;
            }
            else if (index == "10")
            {
                stop = 2;
            }
            else if (index == "01")
            {
                stop = 1.5f;
            }

            return stop;
        }

        /// <summary>
        /// Combo indices 0, 1 and 2 map to 00, 10 and 01, so this box runs 1, 2, 1.5 stop bits in
        /// that order. Other indices fall back to 00.
        /// </summary>
        private string setStop(int index)
        {
            string stop = "00";
            if (index == 0)
            {
                stop = "00";
            }
            else if (index == 1)
            {
                stop = "10";
            }
            else if (index == 2)
            {
                stop = "01";
            }

            return stop;
        }

        /// <summary>
        /// Two-bit parity field: 10 is Even, 01 is Odd, and both 00 and 11 are shown as no parity.
        /// </summary>
        private string getParity(string index)
        {
            string parity = "无校验";
            if (index == "00" || index == "11")
            {
                parity = "无校验";
            }
            else if (index == "10")
            {
                parity = "Even";
            }
            else if (index == "01")
            {
                parity = "Odd";
            }
            return parity;
        }

        /// <summary>
        /// Combo index 1 gives 10 (Even) and index 2 gives 01 (Odd). Index 0 and any other value
        /// give 00.
        /// </summary>
        private string setParity(int index)
        {
            string parity = "00";
            if (index == 0)
            {
                parity = "00";
            }
            else if (index == 1)
            {
                parity = "10";
            }
            else if (index == 2)
            {
                parity = "01";
            }
            return parity;
        }
        #endregion
        #region 重启、读取参数、恢复出厂
        /// <summary>
        /// Writes 00 5A to register 00 0E at the current address, waits 1 s, and reports success
        /// only if the parser saw the exact echo.
        /// </summary>
        private async void 重启Click(object sender, MouseButtonEventArgs e)
        {
            //modbus地址
            try
            {
                // A non-numeric address stops here, before anything is sent and before WaitFlag is
                // touched.
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                System.Windows.MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            // The address as two hex digits, followed by function 06 and the register/value pair.
            // Common.bucrc then gives the final frame text, the same step the send box applies
            // when its CRC option is on.
            string cmd = ModbusAddr.ToString("X2") + " 06 00 0E 00 5A";
            cmd = Common.bucrc(cmd);
            // The flag is set before the send, so a fast echo cannot be parsed ahead of it.
            WaitFlag = "重启";
            if (Common.sp1 == null)
            {
                return;
            }
            // Only a positive result from Send is logged as sent; the wait below happens either
            // way.
            int res = Common.sp1.Send(cmd, 2);
            {
                if (res > 0)
                {
                    RefreshInfo(1, cmd);
                }
            }
            // Fixed 1 s window. A reply parsed later finds the flag already cleared and is
            // ignored.
            await Task.Delay(1000);
            if (WaitFlag == "重启成功")
            {
                RefreshInfo(0, "重启成功");
            }
            WaitFlag = "";
        }

        /// <summary>
        /// Appends a line to InfoStr under lockobj without touching the UI, so it can be called
        /// from any thread. With SC2 set, each entry starts with an HH:mm:ss.fff timestamp line and
        /// a prefix by type (0 info, 1 sent, 2 received, any other none). With SC2 clear, only the
        /// message and a newline are added.
        /// </summary>
        private void RefreshInfo(int type, string msg)
        {
            lock (lockobj)
            {
                string str = "";
                if (SC2)
                {
                    str = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "]\n";
                    if (type == 0)
                    {
                        str = str + "信息: ";
                    }
                    else if (type == 1)
                    {
                        str = str + "发→◇ ";
                    }
                    else if (type == 2)
                    {
                        str = str + "收←◆ ";
                    }
                }

                str = str + msg + "\n";
                InfoStr += str;
            }
        }

        /// <summary>
        /// Reads two registers from register 0. The parser shows the decoded address and serial
        /// settings in the tips dialog, and this handler only clears WaitFlag after 1 s.
        /// </summary>
        private async void 读取参数Click(object sender, MouseButtonEventArgs e)
        {
            //modbus地址
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                System.Windows.MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 03 00 00 00 02";
            cmd = Common.bucrc(cmd);
            WaitFlag = "读取参数";

            if (Common.sp1 == null)
            {
                return;
            }
            int res = Common.sp1.Send(cmd, 2);
            {
                if (res > 0)
                {
                    RefreshInfo(1, cmd);
                }
            }
            await Task.Delay(1000);
            WaitFlag = "";
        }

        /// <summary>
        /// Writes a new address and serial settings to the device. If the write is confirmed within
        /// 1 s, it copies them into the connection controls, reopens the port with them, and sends
        /// a restart to the new address.
        /// </summary>
        private async void 设置Click(object sender, MouseButtonEventArgs e)
        {
            //地址
            try
            {
                int nAddr = Convert.ToInt32(numericUpDown1.Text.Trim());
                // 1 to 247 is the usable Modbus device address range. The value is only checked
                // here and is parsed again when the frame is built.
                if (nAddr < 1 || nAddr > 247)
                {
                    System.Windows.MessageBox.Show("设备地址从1到247");
                    return;
                }
            }
            catch
            {
                System.Windows.MessageBox.Show("请填写正确的设备地址，填整数");
                return;
            }
            //modbus地址
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                System.Windows.MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            if (Common.sp1 == null)
            {
                return;
            }
            // Function 10 writes two registers from register 0 with 4 data bytes: first the new
            // address as 00 plus two hex digits, then 00 plus the settings byte.
            string cmd = ModbusAddr.ToString("X2") + " 10 00 00 00 02 04 ";
            string addr = "00 " + Convert.ToInt32(numericUpDown1.Text.Trim()).ToString("X2");
            // Eight binary digits: stop (2) + parity (2) + baud (4). For example, indices 1, 2 and
            // 3 give 10 01 0011, which is 0x93 and is sent as 00 93.
            string setting = setStop(comboBox5.SelectedIndex) + setParity(comboBox6.SelectedIndex) + setBaudRate(comboBox7.SelectedIndex);
            setting = Convert.ToInt32(setting, 2).ToString("X2");
            setting = "00 " + setting;
            cmd = cmd + addr + " " + setting;
            cmd = Common.bucrc(cmd);
            WaitFlag = "设置串口信息";
            // lbtips stays visible through the whole sequence and is hidden at the end of both the
            // success and the timeout path.
            lbtips.Visibility = Visibility.Visible;
            lbtips.Content = "设置串口信息";
            int res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            if (WaitFlag == "设置串口信息成功")
            {
                RefreshInfo(0, "设置串口信息成功");
                //串口设置同步修改
                textBox1.Text = numericUpDown1.Text.Trim();
                // The connection boxes now mirror the new settings. comboBox4 orders its stop
                // choices differently from comboBox5, so indices 1 and 2 are swapped when copied.
                comboBox2.SelectedIndex = comboBox7.SelectedIndex;
                comboBox3.SelectedIndex = comboBox6.SelectedIndex;
                if (comboBox5.SelectedIndex == 0)
                {
                    comboBox4.SelectedIndex = 0;
                }
                else if (comboBox5.SelectedIndex == 1)
                {
                    comboBox4.SelectedIndex = 2;
                }
                else if (comboBox5.SelectedIndex == 2)
                {
                    comboBox4.SelectedIndex = 1;
                }
                //重启设备
                if (button2.Content.ToString() == "关闭串口")
                {
                    //先关闭串口
                    button2_Click(null, null);
                    await Task.Delay(500);
                }
                // After the close above, the caption reads 打开串口 again, so this call reopens the
                // port with the copied settings. If the port was closed to begin with, this just
                // opens it. button2_Click does not use its arguments, which is why nulls are
                // passed.
                if (button2.Content.ToString() == "打开串口")
                {
                    button2_Click(null, null);
                }
                await Task.Delay(1000);
                lbtips.Content = "设备重启中...";
                //modbus地址
                try
                {
                    // ModbusAddr now comes from the address just written, so the restart goes to
                    // the device's new address. A parse failure falls back to 1.
                    ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
                }
                catch
                {
                    ModbusAddr = 1;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 0E 00 5A";
                cmd = Common.bucrc(cmd);
                WaitFlag = "重启";
                if (Common.sp1 == null)
                {
                    return;
                }
                res = Common.sp1.Send(cmd, 2);
                if (res > 0)
                {
                    RefreshInfo(1, cmd);
                }
                // The restart gets 2 s here, instead of the 1 s that 重启Click allows, before the
                // outcome is shown.
                await Task.Delay(2000);
                if (WaitFlag == "重启成功")
                {
                    RefreshInfo(0, "重启成功");
                    lbtips.Content = "设备重启成功";
                }
                else
                {
                    // Shown when the parser has not seen the restart echo within the 2 s.
                    lbtips.Content = "设备重启超时";
                }
                await Task.Delay(2000);
                lbtips.Visibility = Visibility.Collapsed;

            }
            else
            {
                lbtips.Visibility = Visibility.Visible;
                lbtips.Content = "设置串口信息超时";
                await Task.Delay(3000);//这里只会阻值按键的ui线程，不会阻值主线程
                lbtips.Visibility = Visibility.Collapsed;
            }
            // Cleared on both paths that reach the end, including the timeout branch.
            WaitFlag = "";
        }

        /// <summary>
        /// Same pattern as 重启Click, but with register 00 0D. Success is reported only for an exact
        /// echo within 1 s.
        /// </summary>
        private async void 恢复出厂Click(object sender, MouseButtonEventArgs e)
        {
            //modbus地址
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                System.Windows.MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 06 00 0D 00 5A";
            cmd = Common.bucrc(cmd);
            WaitFlag = "恢复出厂设置";
            if (Common.sp1 == null)
            {
                return;
            }
            int res = Common.sp1.Send(cmd, 2);
            {
                if (res > 0)
                {
                    RefreshInfo(1, cmd);
                }
            }
            await Task.Delay(1000);
            if (WaitFlag == "恢复出厂设置成功")
            {
                RefreshInfo(0, "恢复出厂设置成功");
            }
            WaitFlag = "";
        }
        #endregion

        /// <summary>
        /// Any text that does not parse as an int, including an empty box, is replaced with 1. The
        /// replacement raises this handler again, and that time the text parses.
        /// </summary>
        private void textBox1_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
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

        #region tips
        /// <summary>
        /// Places the shared tooltip border below and to the right of the icon: its offset within
        /// AIAOGrid plus its own width and height. The other three hover handlers do the same with
        /// their own text.
        /// </summary>
        private void imagetips1_MouseEnter(object sender, MouseEventArgs e)
        {
            Point ptPosition = GetRelativePosition(imagetips1, AIAOGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr1;
            tipsBorder.Margin = new Thickness(ptPosition.X + imagetips1.Width, ptPosition.Y + imagetips1.Height, 0, 0);
        }

        /// <summary>
        /// Every MouseLeave handler hides the same shared border.
        /// </summary>
        private void imagetips1_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Collapsed;
        }
        private void imagetips2_MouseEnter(object sender, MouseEventArgs e)
        {
            Point ptPosition = GetRelativePosition(imagetips2, AIAOGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr2;
            tipsBorder.Margin = new Thickness(ptPosition.X + imagetips2.Width, ptPosition.Y + imagetips2.Height, 0, 0);
        }

        private void imagetips2_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Collapsed;
        }

        private void imagetips3_MouseEnter(object sender, MouseEventArgs e)
        {
            Point ptPosition = GetRelativePosition(imagetips3, AIAOGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr3;
            tipsBorder.Margin = new Thickness(ptPosition.X + imagetips3.Width, ptPosition.Y + imagetips3.Height, 0, 0);
        }
        private void imagetips3_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Collapsed;
        }
        private void imagetips4_MouseEnter(object sender, MouseEventArgs e)
        {
            Point ptPosition = GetRelativePosition(imagetips4, AIAOGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr4;
            tipsBorder.Margin = new Thickness(ptPosition.X + imagetips4.Width, ptPosition.Y + imagetips4.Height, 0, 0);
        }
        private void imagetips4_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 获取元素相对于父容器的位置
        /// 以指定元素为父元素获取相对位置
        /// </summary>
        /// <param name="element">目标元素</param>
        /// <param name="ancestor">父元素</param>
        /// <returns>相对于父元素的位置</returns>
        Point GetRelativePosition(UIElement element, UIElement ancestor)
        {
            // TransformToAncestor throws InvalidOperationException when ancestor does not contain
            // element. The message box is shown and the origin returned, so the tooltip lands at
            // the top left of the grid.
            try
            {
                GeneralTransform transform = element.TransformToAncestor(ancestor);
                return transform.Transform(new Point(0, 0));
            }
            catch (InvalidOperationException ex)
            {
                System.Windows.MessageBox.Show("获取位置失败：" + ex.Message);
                return new Point(0, 0);
            }
        }

        /// <summary>
        /// Closes the result dialog used by the parameter reads and the device search.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            tipsBorder1.Visibility = Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// Same port refresh as the constructor; the selection goes back to the first port.
        /// </summary>
        private void button1_Click(object sender, MouseButtonEventArgs e)
        {
            comboBox1.Items.Clear();
            List<string> port = System.IO.Ports.SerialPort.GetPortNames().ToList();
            port.Sort();
            foreach (string p in port)
            {
                comboBox1.Items.Add(p);
            }
            if (comboBox1.Items.Count > 0)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        #region 打开关闭串口
        /// <summary>
        /// Toggles the port according to the button caption, which doubles as the open/closed
        /// state. 设置Click relies on that caption when it calls this method.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            if (button2.Content.ToString() == "打开串口")
            {
                // Any existing helper is closed before a new one replaces it in Common.sp1.
                if (Common.sp1 != null)
                {
                    Common.sp1.Close();
                }
                // comboBox3 and SerialportHelper order parity choices differently at positions 1
                // and 2, so those two are swapped. button4_Click labels its attempts with the same
                // swap.
                int parity = comboBox3.SelectedIndex;
                if (parity == 1)
                {
                    parity = 2;
                }
                else if (parity == 2)
                {
                    parity = 1;
                }
                // comboBox2.Text must hold a whole-number baud rate for this conversion.
                Common.sp1 = new SerialportHelper(comboBox1.Text, Convert.ToInt32(comboBox2.Text), parity, comboBox4.SelectedIndex);
                bool res = Common.sp1.Open();
                // DataCallBack is attached only after a successful open, so replies reach the
                // parser. On failure the caption stays 打开串口.
                if (res)
                {
                    //接收数据协议解析
                    Common.sp1.cb = DataCallBack;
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
                if (Common.sp1 != null)
                {
                    Common.sp1.Close();
                }
                RefreshInfo(0, "串口关闭成功");
                button2.Content = "打开串口";
            }
        }
        #endregion

        #region 查找设备，寻找符合通信参数的设备
        /// <summary>
        /// Address reported by the device that answered the search query; it is reset to -1 on each
        /// click of the search button.
        /// </summary>
        private int 查询地址 = -1;
        /// <summary>
        /// Hex text of a partial function 03 reply that DataCallBack keeps while waiting for the
        /// remaining bytes.
        /// </summary>
        private string byteTemp = "";
        /// <summary>
        /// Looks for a device by trying every parity (n, 0 to 2), every rate listed in comboBox2
        /// (i) and every stop setting (j, 0 to 2); 8 listed rates give 72 attempts. Each attempt
        /// reopens the port, sends a one-register read to address FF and polls WaitFlag for about
        /// 300 ms. When something answers, it reads that device's settings and stops.
        /// </summary>
        private async void button4_Click(object sender, RoutedEventArgs e)
        {
            //查询地址
            查询地址 = -1;
            // The same button starts and stops the search. A second click sets StopSearch and
            // returns, leaving the running loop to notice the flag.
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
            for (int n = 0; n < 3; n++)
            {
                for (int i = 0; i < comboBox2.Items.Count; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        if (Common.sp1 != null)
                        {
                            // The previous helper is closed and its underlying port disposed
                            // before the next combination is tried.
                            Common.sp1.Close();
                            Common.sp1.sp.Dispose();
                        }
                        //打开串口
                        Common.sp1 = new SerialportHelper(comboBox1.Text, Convert.ToInt32((comboBox2.Items[i] as ComboBoxItem).Content), n, j);
                        bool res = Common.sp1.Open();
                        if (res)
                        {
                            Common.sp1.cb = DataCallBack;
                            // The parity label uses comboBox3 index 0 when n is 0 and 3 - n
                            // otherwise, the same 1/2 swap as button2_Click.
                            RefreshInfo(0, "串口打开成功：" + comboBox1.Text + "," + (comboBox2.Items[i] as ComboBoxItem).Content?.ToString() + "," + (comboBox3.Items[n == 0 ? 0 : 3 - n] as ComboBoxItem).Content?.ToString() + "," + (comboBox4.Items[j] as ComboBoxItem).Content?.ToString());
                            // Short pause after opening, before the query is sent.
                            await Task.Delay(50);
                            WaitFlag = "轮询查询";
                            // Queries one register at address FF. The 轮询查询 branch accepts any
                            // function 03 reply with byte count 2 and takes the answering address
                            // from it.
                            string cmd = "FF 03 00 00 00 01";
                            cmd = Common.bucrc(cmd);
                            int ress = Common.sp1.Send(cmd, 2);
                            {
                                if (ress > 0)
                                {
                                    RefreshInfo(1, cmd);
                                }
                            }
                            // Polls on a thread-pool thread, up to 30 checks 10 ms apart, and
                            // leaves early once the parser reports an answer.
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
                                // Reads two registers from the answering address, so the 读串口信息1
                                // branch can show its address and serial settings.
                                cmd = 查询地址.ToString("X2") + " 03 00 00 00 02";
                                cmd = Common.bucrc(cmd);
                                WaitFlag = "读串口信息1";
                                ress = Common.sp1.Send(cmd, 2);
                                {
                                    if (ress > 0)
                                    {
                                        RefreshInfo(1, cmd);
                                    }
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
                                // On success the port stays open with the combination that worked,
                                // and the caption is restored.
                                if (WaitFlag == "读串口信息1成功")
                                {
                                    RefreshInfo(0, "搜索设备成功");
                                    button4.Content = "查找设备";
                                    return;
                                }
                            }
                            // StopSearch is checked only here, after an attempt whose port opened;
                            // a failed open moves straight to the next combination.
                            if (StopSearch)
                            {
                                return;
                            }
                        }
                        else
                        {
                            // A port that fails to open is logged, and the loop goes on to the
                            // next combination.
                            RefreshInfo(0, "串口打开失败");
                        }
                    }
                }
            }
            // Reached only when every combination was tried with no device found and no stop. It
            // shows the advice text and resets the button.
            tipsBorder1.Visibility = Visibility.Visible;
            textBlock1.Text = "该总线上未查询到有设备!\r\n建议您：\r\n1、检查COM口是否正确\r\n2、更换USB转485模块检查通信接线\r\n3、RS485总线上只有一个设备连接\r\n请检查以上几点后再试";
            StopSearch = true;
            button4.Content = "查找设备";
        }

        #endregion

        #region 取消查找设备

        /// <summary>
        /// Set by the stop click or when the search ends. The search loop reads it after each
        /// attempt whose port opened.
        /// </summary>
        bool StopSearch = false;

        #endregion
        /// <summary>
        /// Takes raw byte chunks from the serial helper and turns them into whole frames for the
        /// parser and log entries for the print task. A chunk with function 03 in byte 1 is
        /// complete when its length equals byte count plus 5: address, function, count, data and
        /// two trailing bytes. A shorter chunk is kept in byteTemp, and the next chunk whose byte 1
        /// is not 03 is appended to it and queued as one frame.
        /// </summary>
        private void DataCallBack(byte[] data)
        {
            // A chunk too short for the indexes read here throws, and the empty catch drops it.
            try
            {
                //收到的数据解析
                if (data[1] == 0x03)
                {
                    // Byte count plus 5, e.g. a count of 0x10 (16) expects 21 bytes.
                    int len = Convert.ToInt32(data[2]) + 5;
                    string msg = Common.ByteToHex(data);
                    if (data.Length == len)
                    {
                        que1.Enqueue(new QueMode { type = 2, msg = msg });
                        que.Enqueue(data);
                        // A complete frame discards any partial frame still kept from before.
                        byteTemp = "";
                    }
                    else
                    {
                        // Only the hex text is kept; it is turned back into bytes when the rest
                        // arrives.
                        byteTemp = msg;
                    }
                }
                else
                {
                    // Chunks without 03 in byte 1 come here, such as 06 or 10 echoes. With
                    // byteTemp empty the chunk is queued alone; otherwise it completes the stored
                    // 03 frame. Trim drops the leading space when nothing was stored.
                    string msg = Common.ByteToHex(data);
                    byteTemp = (byteTemp + " " + msg).Trim();
                    byte[] packet = Common.HextoByte(byteTemp);
                    que1.Enqueue(new QueMode { type = 2, msg = byteTemp });
                    que.Enqueue(packet);
                    byteTemp = "";
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree. The shared paragraph
        /// is added only if the document does not already hold it, while margin and line height are
        /// reapplied and pending log text is discarded each time.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            paragraph.Margin = new Thickness(0);
            paragraph.LineHeight = 25;
            Run run = new Run("");
            InfoStr = "";
            paragraph.Inlines.Add(run);
            if (!richTextBox1.Document.Blocks.Contains(paragraph))
            {
                richTextBox1.Document.Blocks.Add(paragraph);
            }
        }

        #region 自动刷新状态
        /// <summary>
        /// True while the auto-refresh checkbox is on; UcSwitchOutClick refuses to write while it
        /// is set.
        /// </summary>
        bool IsAuto = false;
        int AutoRound = 0;  //每次勾选加一，旧的轮询见到后退出
        //连续显示
        private async void CircleCheck_Click(object sender, RoutedEventArgs e)
        {
            // Unchecking only clears IsAuto. The running loop sees it after its current wait, then
            // clears WaitFlag.
            if (CircleCheck.IsChecked == true)
            {
                // Auto refresh needs an open port, and GetStatus is checked again at the start of
                // each cycle.
                if (Common.sp1 == null || !Common.sp1.GetStatus())
                {
                    RefreshInfo(0, "请先开串口");
                    return;
                }
                //modbus地址
                try
                {
                    ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
                }
                catch
                {
                    RefreshInfo(0, "左上串口设置请填写正确的modbus地址");
                    return;
                }
                IsAuto = true;
                // Capturing the new round number makes an older loop, still waiting after a quick
                // uncheck and recheck, exit instead of running alongside the new one.
                int round = ++AutoRound;
                string cmd = "";
                int ress = 0;
                // Alternates two eight-register reads: from 0x10 into the input labels and from
                // 0x20 into the sliders. The loop also ends when the port is closed or missing.
                while (IsAuto && round == AutoRound)
                {
                    if (Common.sp1 == null || !Common.sp1.GetStatus())
                    {
                        break;
                    }
                    //开关量输入输入
                    cmd = ModbusAddr.ToString("X2") + " 03 00 10 00 08";
                    cmd = Common.bucrc(cmd);
                    WaitFlag = "读输入";
                    ress = Common.sp1.Send(cmd, 2);
                    {
                        if (ress > 0)
                        {
                            RefreshInfo(1, cmd);
                        }
                    }
                    // Each half of the cycle waits Numeric.GetNum() × 100 / 2 ms with integer
                    // division. A value of 10 gives 500 ms per read, so one full cycle takes 1 s,
                    // and the parser fills the controls during the wait.
                    await Task.Delay(Numeric.GetNum() * 100 / 2);
                    //开关量继电器
                    cmd = ModbusAddr.ToString("X2") + " 03 00 20 00 08";
                    cmd = Common.bucrc(cmd);
                    WaitFlag = "读输出";
                    ress = Common.sp1.Send(cmd, 2);
                    {
                        if (ress > 0)
                        {
                            RefreshInfo(1, cmd);
                        }
                    }
                    await Task.Delay(Numeric.GetNum() * 100 / 2);
                }
                WaitFlag = "";
            }
            else
            {
                IsAuto = false;
            }
        }
        #endregion
        /// <summary>
        /// Writes a relay state to the register chosen by the control's name. The control is
        /// updated when a function 06 reply arrives within about 200 ms.
        /// </summary>
        public async void UcSwitchOutClick(UCSwitchOut uc, bool IsOn)
        {
            if (IsAuto)
            {
                System.Windows.MessageBox.Show("请先停止\"自动刷新状态\"");
                return;
            }
            //modbus地址
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                System.Windows.MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string RamAddr = "";
            string DoSwitch = "";
            // Only out1 to out4 have registers here (A0 to A3); any other name leaves RamAddr
            // empty in the frame.
            switch (uc.Name)
            {
                case "out1":
                    RamAddr = "A0";
                    break;
                case "out2":
                    RamAddr = "A1";
                    break;
                case "out3":
                    RamAddr = "A2";
                    break;
                case "out4":
                    RamAddr = "A3";
                    break;
            }
            // IsOn false sends 01 and true sends 00. On success the control is set to the opposite
            // of IsOn.
            if (IsOn == false)
            {
                DoSwitch = "01";
            }
            else
            {
                DoSwitch = "00";
            }
            string cmd = ModbusAddr.ToString("X2") + " 06 00 " + RamAddr + " 00 " + DoSwitch;
            cmd = Common.bucrc(cmd);
            WaitFlag = "设置DO";
            if (Common.sp1 == null)
            {
                return;
            }
            int ress = Common.sp1.Send(cmd, 2);
            {
                if (ress > 0)
                {
                    RefreshInfo(1, cmd);
                }
            }
            // Polls on a thread-pool thread with Thread.Sleep, up to 20 checks 10 ms apart, so the
            // UI thread is not blocked while waiting.
            await Task.Run(() =>
            {
                int count = 20;
                while (WaitFlag != "设置DO成功" && count > 0)
                {
                    count--;
                    System.Threading.Thread.Sleep(10);
                }
            });
            if (WaitFlag == "设置DO成功")
            {
                uc.SetStatus(!IsOn);
            }
            WaitFlag = "";
        }

        #region 串口设置

        /// <summary>
        /// Send-box options. SC1 picks the Send mode argument (2 when set, 3 when clear), SC2 turns
        /// on log timestamps and prefixes in RefreshInfo, and SC3 runs Common.bucrc on the typed
        /// text.
        /// </summary>
        bool SC1 = true;
        bool SC2 = true;
        bool SC3 = true;

        /// <summary>
        /// Clearing sCheck1 also clears sCheck3, and setting sCheck3 also sets sCheck1, so SC3 is
        /// true only while SC1 is true.
        /// </summary>
        private void sCheck1_Click(object sender, RoutedEventArgs e)
        {
            SC1 = sCheck1.IsChecked.Value;
            if (sCheck1.IsChecked == false)
            {
                sCheck3.IsChecked = false;
                SC3 = false;
            }
        }

        private void sCheck2_Click(object sender, RoutedEventArgs e)
        {
            SC2 = sCheck2.IsChecked.Value;
        }

        private void sCheck3_Click(object sender, RoutedEventArgs e)
        {
            SC3 = sCheck3.IsChecked.Value;
            if (sCheck3.IsChecked == true)
            {
                sCheck1.IsChecked = true;
                SC1 = true;
            }
        }
        #endregion

        #region 发送框
        /// <summary>
        /// Sends the typed hex text. Nothing is sent when the box is empty or the port is closed,
        /// and an unparsable address in textBox1 also stops the send, though the typed frame goes
        /// out unchanged.
        /// </summary>
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string cmd = SendTextBox.Text.Trim();
            if (cmd == "")
            {
                return;
            }
            else
            {
                if (Common.sp1 == null || !Common.sp1.GetStatus())
                {
                    return;
                }
                //modbus地址
                try
                {
                    ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
                }
                catch
                {
                    RefreshInfo(0, "左上串口设置请填写正确的modbus地址");
                    return;
                }
                if (SC1 == false)
                {
                    //加CRC
                    if (SC3 == true)
                    {
                        cmd = Common.bucrc(cmd);
                    }
                    int res = Common.sp1.Send(cmd, 3);
                    {
                        if (res > 0)
                        {
                            RefreshInfo(1, cmd);
                        }
                    }
                }
                else
                {
                    //加CRC
                    if (SC3 == true)
                    {
                        cmd = Common.bucrc(cmd);
                    }
                    int res = Common.sp1.Send(cmd, 2);
                    {
                        if (res > 0)
                        {
                            RefreshInfo(1, cmd);
                        }
                    }
                }
            }
        }

        #endregion

        #region 量程变换

        /// <summary>
        /// Shared by all eight LC boxes. Index 0 labels the matching DW unit μA and any other index
        /// V; the null checks skip DW labels that do not exist yet.
        /// </summary>
        private void LC1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cb=sender as ComboBox;                
                string content = "μA";
                if (cb.SelectedIndex != 0)
                {
                    content = "V";
                }
                //dw1单位
                if (cb == LC1 && DW1 != null)
                {
                    DW1.Content = content;
                }
                else if(cb == LC2 && DW2 != null)
                {
                    DW2.Content = content;
                }
                else if(cb == LC3 && DW3 != null)
                {
                    DW3.Content = content;
                }
                else if(cb == LC4 && DW4 != null)
                {
                    DW4.Content = content;
                }
                else if(cb == LC5 && DW5 != null)
                {
                    DW5.Content = content;
                }
                else if(cb == LC6 && DW6 != null)
                {
                    DW6.Content = content;
                }
                else if(cb == LC7 && DW7 != null)
                {
                    DW7.Content = content;
                }
                else if(cb == LC8 && DW8 != null)
                {
                    DW8.Content = content;
                }
            }
            catch { }
        }
        #endregion

        #region 电压电流范围切换
        /// <summary>
        /// Radio1 puts all eight sliders on 0 to 10 V, otherwise 0 to 20 mA. Init is called here
        /// with an empty first argument, unlike in the constructor.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            if (Radio1.IsChecked == true)
            {
                out1.Init("", 0, 10, "V");
                out2.Init("", 0, 10, "V");
                out3.Init("", 0, 10, "V");
                out4.Init("", 0, 10, "V");
                out5.Init("", 0, 10, "V");
                out6.Init("", 0, 10, "V");
                out7.Init("", 0, 10, "V");
                out8.Init("", 0, 10, "V");
            }
            else
            {
                out1.Init("", 0, 20, "mA");
                out2.Init("", 0, 20, "mA");
                out3.Init("", 0, 20, "mA");
                out4.Init("", 0, 20, "mA");
                out5.Init("", 0, 20, "mA");
                out6.Init("", 0, 20, "mA");
                out7.Init("", 0, 20, "mA");
                out8.Init("", 0, 20, "mA");
            }
        }
        #endregion

        #region 滑动条控制AO
        /// <summary>
        /// Reads one output register (0x20 for out1 up to 0x27 for out8), waits 100 ms, and shows
        /// the value divided by 1000 with one decimal, e.g. 2500 shows 2.5. If the parser has not
        /// set the success flag by then, the slider reports a read failure.
        /// </summary>
        public async void onReadUp(TalleRel.UC.Slider slider)
        {
            if (Common.sp1 == null || !Common.sp1.GetStatus())
            {
                RefreshInfo(0, "请先开串口");
                return;
            }
            //modbus地址
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                RefreshInfo(0, "左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = "";
            int ress = -1;
            if (slider == out1)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 20 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读输出1";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读输出1成功"))
                {
                    // The value follows the | the parser wrote, e.g. 读输出1成功|2500 gives 2500.
                    int value = Convert.ToInt32(WaitFlag.Split('|')[1]);
                    out1.SetTextBox((Convert.ToDecimal(value) / 1000).ToString("0.0"));
                    out1.UpdateTips("读取成功");
                }
                else
                {
                    out1.UpdateTips("读取失败");
                }
            }
            else if (slider == out2)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 21 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读输出2";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读输出2成功"))
                {
                    int value = Convert.ToInt32(WaitFlag.Split('|')[1]);
                    out2.SetTextBox((Convert.ToDecimal(value) / 1000).ToString("0.0"));
                    out2.UpdateTips("读取成功");
                }
                else
                {
                    out2.UpdateTips("读取失败");
                }
            }
            else if (slider == out3)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 22 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读输出3";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读输出3成功"))
                {
                    int value = Convert.ToInt32(WaitFlag.Split('|')[1]);
                    out3.SetTextBox((Convert.ToDecimal(value) / 1000).ToString("0.0"));
                    out3.UpdateTips("读取成功");
                }
                else
                {
                    out3.UpdateTips("读取失败");
                }
            }
            else if (slider == out4)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 23 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读输出4";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读输出4成功"))
                {
                    int value = Convert.ToInt32(WaitFlag.Split('|')[1]);
                    out4.SetTextBox((Convert.ToDecimal(value) / 1000).ToString("0.0"));
                    out4.UpdateTips("读取成功");
                }
                else
                {
                    out4.UpdateTips("读取失败");
                }
            }
            else if (slider == out5)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 24 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读输出5";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读输出5成功"))
                {
                    int value = Convert.ToInt32(WaitFlag.Split('|')[1]);
                    out5.SetTextBox((Convert.ToDecimal(value) / 1000).ToString("0.0"));
                    out5.UpdateTips("读取成功");
                }
                else
                {
                    out5.UpdateTips("读取失败");
                }
            }
            else if (slider == out6)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 25 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读输出6";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读输出6成功"))
                {
                    int value = Convert.ToInt32(WaitFlag.Split('|')[1]);
                    out6.SetTextBox((Convert.ToDecimal(value) / 1000).ToString("0.0"));
                    out6.UpdateTips("读取成功");
                }
                else
                {
                    out6.UpdateTips("读取失败");
                }
            }
            else if (slider == out7)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 26 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读输出7";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读输出7成功"))
                {
                    int value = Convert.ToInt32(WaitFlag.Split('|')[1]);
                    out7.SetTextBox((Convert.ToDecimal(value) / 1000).ToString("0.0"));
                    out7.UpdateTips("读取成功");
                }
                else
                {
                    out7.UpdateTips("读取失败");
                }
            }
            else if (slider == out8)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 27 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读输出8";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读输出8成功"))
                {
                    int value = Convert.ToInt32(WaitFlag.Split('|')[1]);
                    out8.SetTextBox((Convert.ToDecimal(value) / 1000).ToString("0.0"));
                    out8.UpdateTips("读取成功");
                }
                else
                {
                    out8.UpdateTips("读取失败");
                }
            }
        }

        /// <summary>
        /// Writes the slider's value to its output register (0x20 to 0x27) with function 06. It
        /// reports success if a function 06 reply arrives within 100 ms.
        /// </summary>
        public async void onSetUp(TalleRel.UC.Slider slider)
        {
            if (Common.sp1 == null || !Common.sp1.GetStatus())
            {
                RefreshInfo(0, "请先开串口");
                return;
            }
            //modbus地址
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                RefreshInfo(0, "左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = "";
            int ress = -1;
            // The slider text must be a number for Convert.ToDecimal. It is scaled by 1000 into an
            // integer, e.g. 2.5 becomes 2500.
            int value = Convert.ToInt32(Convert.ToDecimal(slider.GetTextBox()) * 1000);
            if (slider == out1)
            {
                // The value goes out as hex padded to four digits: 2500 is 9C4, padded to 09C4,
                // then passed through Common.insertSpace with 2 before joining the space-separated
                // frame.
                cmd = ModbusAddr.ToString("X2") + " 06 00 20 " + Common.insertSpace(value.ToString("X2").PadLeft(4, '0'), 2);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写输出1";
                ress = Common.sp1.Send(cmd, 2);
               {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                // The same 100 ms window and flag check apply to all eight channels below.
                await Task.Delay(100);
                if (WaitFlag == "写输出1成功")
                {
                    out1.UpdateTips("设置成功");
                }
                else
                {
                    out1.UpdateTips("设置失败");
                }
            }
            else if (slider == out2)
            {
                cmd = ModbusAddr.ToString("X2") + " 06 00 21 " + Common.insertSpace(value.ToString("X2").PadLeft(4, '0'), 2);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写输出2";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写输出2成功")
                {
                    out2.UpdateTips("设置成功");
                }
                else
                {
                    out2.UpdateTips("设置失败");
                }
            }
            else if (slider == out3)
            {
                cmd = ModbusAddr.ToString("X2") + " 06 00 22 " + Common.insertSpace(value.ToString("X2").PadLeft(4, '0'), 2);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写输出3";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写输出3成功")
                {
                    out3.UpdateTips("设置成功");
                }
                else
                {
                    out3.UpdateTips("设置失败");
                }
            }
            else if (slider == out4)
            {
                cmd = ModbusAddr.ToString("X2") + " 06 00 23 " + Common.insertSpace(value.ToString("X2").PadLeft(4, '0'), 2);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写输出4";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写输出4成功")
                {
                    out4.UpdateTips("设置成功");
                }
                else
                {
                    out4.UpdateTips("设置失败");
                }
            }
            else if (slider == out5)
            {
                cmd = ModbusAddr.ToString("X2") + " 06 00 24 " + Common.insertSpace(value.ToString("X2").PadLeft(4, '0'), 2);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写输出5";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写输出5成功")
                {
                    out5.UpdateTips("设置成功");
                }
                else
                {
                    out5.UpdateTips("设置失败");
                }
            }
            else if (slider == out6)
            {
                cmd = ModbusAddr.ToString("X2") + " 06 00 25 " + Common.insertSpace(value.ToString("X2").PadLeft(4, '0'), 2);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写输出6";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写输出6成功")
                {
                    out6.UpdateTips("设置成功");
                }
                else
                {
                    out6.UpdateTips("设置失败");
                }
            }
            else if (slider == out7)
            {
                cmd = ModbusAddr.ToString("X2") + " 06 00 26 " + Common.insertSpace(value.ToString("X2").PadLeft(4, '0'), 2);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写输出7";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写输出7成功")
                {
                    out7.UpdateTips("设置成功");
                }
                else
                {
                    out7.UpdateTips("设置失败");
                }
            }
            else if (slider == out8)
            {
                cmd = ModbusAddr.ToString("X2") + " 06 00 27 " + Common.insertSpace(value.ToString("X2").PadLeft(4, '0'), 2);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写输出8";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写输出8成功")
                {
                    out8.UpdateTips("设置成功");
                }
                else
                {
                    out8.UpdateTips("设置失败");
                }
            }
        }

        #endregion

        #region 偏移值读取及设置
        /// <summary>
        /// Reads the offset register of the channel whose Read button was clicked (0x40 for Read1
        /// up to 0x47 for Read8). After 100 ms the decoded value goes into the PY box and a status
        /// into the TS label.
        /// </summary>
        private async void OffsetRead(object sender, MouseButtonEventArgs e)
        {
            //modbus地址
            if (Common.sp1 == null || !Common.sp1.GetStatus())
            {
                RefreshInfo(0, "请先开串口");
                return;
            }
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                RefreshInfo(0, "左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = "";
            int ress = -1;
            if (sender == Read1)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 40 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读偏移1";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                // Contains is used because the flag carries the value after |, e.g. 读偏移1成功|-12.
                if (WaitFlag.Contains("读偏移1成功"))
                {
                    string value = WaitFlag.Split('|')[1];
                    PY1.Text = value;
                    TS1.Content = "读取成功";
                }
                else
                {
                    TS1.Content = "读取失败";
                }
            }
            else if (sender == Read2)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 41 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读偏移2";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读偏移2成功"))
                {
                    string value = WaitFlag.Split('|')[1];
                    PY2.Text = value;
                    TS2.Content = "读取成功";
                }
                else
                {
                    TS2.Content = "读取失败";
                }
            }
            else if (sender == Read3)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 42 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读偏移3";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读偏移3成功"))
                {
                    string value = WaitFlag.Split('|')[1];
                    PY3.Text = value;
                    TS3.Content = "读取成功";
                }
                else
                {
                    TS3.Content = "读取失败";
                }
            }
            else if (sender == Read4)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 43 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读偏移4";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读偏移4成功"))
                {
                    string value = WaitFlag.Split('|')[1];
                    PY4.Text = value;
                    TS4.Content = "读取成功";
                }
                else
                {
                    TS4.Content = "读取失败";
                }
            }
            else if (sender == Read5)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 44 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读偏移5";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读偏移5成功"))
                {
                    string value = WaitFlag.Split('|')[1];
                    PY5.Text = value;
                    TS5.Content = "读取成功";
                }
                else
                {
                    TS5.Content = "读取失败";
                }
            }
            else if (sender == Read6)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 45 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读偏移6";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读偏移6成功"))
                {
                    string value = WaitFlag.Split('|')[1];
                    PY6.Text = value;
                    TS6.Content = "读取成功";
                }
                else
                {
                    TS6.Content = "读取失败";
                }
            }
            else if (sender == Read7)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 46 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读偏移7";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读偏移7成功"))
                {
                    string value = WaitFlag.Split('|')[1];
                    PY7.Text = value;
                    TS7.Content = "读取成功";
                }
                else
                {
                    TS7.Content = "读取失败";
                }
            }
            else if (sender == Read8)
            {
                cmd = ModbusAddr.ToString("X2") + " 03 00 47 00 01";
                cmd = Common.bucrc(cmd);
                WaitFlag = "读偏移8";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag.Contains("读偏移8成功"))
                {
                    string value = WaitFlag.Split('|')[1];
                    PY8.Text = value;
                    TS8.Content = "读取成功";
                }
                else
                {
                    TS8.Content = "读取失败";
                }
            }
        }

        /// <summary>
        /// Writes the PY box value of the clicked channel to its offset register (0x40 to 0x47). A
        /// + is removed first, and text that Common.StringTo2Bytes rejects is reported without
        /// sending.
        /// </summary>
        private async void OffsetSet(object sender, MouseButtonEventArgs e)
        {
            //modbus地址
            if (Common.sp1 == null || !Common.sp1.GetStatus())
            {
                RefreshInfo(0, "请先开串口");
                return;
            }
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                RefreshInfo(0, "左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = "";
            int ress = -1;
            if (sender == Set1)
            {
                string value = PY1.Text.Replace("+", "").Trim();
                byte[] bytevalue;
                try
                {
                    bytevalue = Common.StringTo2Bytes(value);
                }
                catch
                {
                    RefreshInfo(0, "请填写正确的数字");
                    return;
                }
                // Common.ByteToHex turns the two bytes into hex text appended after the register,
                // forming a function 06 single-register write.
                cmd = ModbusAddr.ToString("X2") + " 06 00 40 "+Common.ByteToHex(bytevalue);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写偏移1";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                // Success needs a function 06 reply within 100 ms while the flag is still 写偏移1;
                // channels 2 to 8 below follow the same rule.
                await Task.Delay(100);
                if (WaitFlag == "写偏移1成功")
                {
                    TS1.Content = "设置成功";
                }
                else
                {
                    TS1.Content = "设置失败";
                }
            }
            else if (sender == Set2)
            {
                string value = PY2.Text.Replace("+", "").Trim();
                byte[] bytevalue;
                try
                {
                    bytevalue = Common.StringTo2Bytes(value);
                }
                catch
                {
                    RefreshInfo(0, "请填写正确的数字");
                    return;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 41 " + Common.ByteToHex(bytevalue);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写偏移2";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写偏移2成功")
                {
                    TS2.Content = "设置成功";
                }
                else
                {
                    TS2.Content = "设置失败";
                }
            }
            else if (sender == Set3)
            {
                string value = PY3.Text.Replace("+", "").Trim();
                byte[] bytevalue;
                try
                {
                    bytevalue = Common.StringTo2Bytes(value);
                }
                catch
                {
                    RefreshInfo(0, "请填写正确的数字");
                    return;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 42 " + Common.ByteToHex(bytevalue);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写偏移3";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写偏移3成功")
                {
                    TS3.Content = "设置成功";
                }
                else
                {
                    TS3.Content = "设置失败";
                }
            }
            else if (sender == Set4)
            {
                string value = PY4.Text.Replace("+", "").Trim();
                byte[] bytevalue;
                try
                {
                    bytevalue = Common.StringTo2Bytes(value);
                }
                catch
                {
                    RefreshInfo(0, "请填写正确的数字");
                    return;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 43 " + Common.ByteToHex(bytevalue);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写偏移4";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写偏移4成功")
                {
                    TS4.Content = "设置成功";
                }
                else
                {
                    TS4.Content = "设置失败";
                }
            }

            else if (sender == Set5)
            {
                string value = PY5.Text.Replace("+", "").Trim();
                byte[] bytevalue;
                try
                {
                    bytevalue = Common.StringTo2Bytes(value);
                }
                catch
                {
                    RefreshInfo(0, "请填写正确的数字");
                    return;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 44 " + Common.ByteToHex(bytevalue);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写偏移5";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写偏移5成功")
                {
                    TS5.Content = "设置成功";
                }
                else
                {
                    TS5.Content = "设置失败";
                }
            }
            else if (sender == Set6)
            {
                string value = PY6.Text.Replace("+", "").Trim();
                byte[] bytevalue;
                try
                {
                    bytevalue = Common.StringTo2Bytes(value);
                }
                catch
                {
                    RefreshInfo(0, "请填写正确的数字");
                    return;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 45 " + Common.ByteToHex(bytevalue);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写偏移6";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写偏移6成功")
                {
                    TS6.Content = "设置成功";
                }
                else
                {
                    TS6.Content = "设置失败";
                }
            }
            else if (sender == Set7)
            {
                string value = PY7.Text.Replace("+", "").Trim();
                byte[] bytevalue;
                try
                {
                    bytevalue = Common.StringTo2Bytes(value);
                }
                catch
                {
                    RefreshInfo(0, "请填写正确的数字");
                    return;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 46 " + Common.ByteToHex(bytevalue);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写偏移7";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写偏移7成功")
                {
                    TS7.Content = "设置成功";
                }
                else
                {
                    TS7.Content = "设置失败";
                }
            }
            else if (sender == Set8)
            {
                string value = PY8.Text.Replace("+", "").Trim();
                byte[] bytevalue;
                try
                {
                    bytevalue = Common.StringTo2Bytes(value);
                }
                catch
                {
                    RefreshInfo(0, "请填写正确的数字");
                    return;
                }
                cmd = ModbusAddr.ToString("X2") + " 06 00 47 " + Common.ByteToHex(bytevalue);
                cmd = Common.bucrc(cmd);
                WaitFlag = "写偏移8";
                ress = Common.sp1.Send(cmd, 2);
                {
                    if (ress > 0)
                    {
                        RefreshInfo(1, cmd);
                    }
                }
                await Task.Delay(100);
                if (WaitFlag == "写偏移8成功")
                {
                    TS8.Content = "设置成功";
                }
                else
                {
                    TS8.Content = "设置失败";
                }
            }
        }
        #endregion
    }
}
