/*
 * Implements a WPF panel that talks to a Modbus RTU switch module over a serial port. It opens the
 * port, searches for the device, reads and writes the module's address and line settings, restarts
 * or resets it, shows eight input lamps and drives relay outputs. Each button handler builds a hex
 * command string, passes it through Common.bucrc and sends it with Common.sp1, after setting the
 * shared WaitFlag string to name the reply it expects. DataCallBack reassembles received frames
 * into que and que1. A 10 ms timer drains que on a pool thread, matches each frame against
 * WaitFlag, updates controls through the Dispatcher and marks success by rewriting WaitFlag, which
 * the waiting handler reads after its delay. Log lines go through RefreshInfo into InfoStr, and a
 * 100 ms DispatcherTimer moves them into the rich text box.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.IO.Ports;
using 卡轨式温湿度上位机;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Timers;
using System.Windows.Threading;


namespace TalleRel.SubScene2 {
    /// <summary>
    /// Switch.xaml 的交互逻辑
    /// </summary>
    public partial class Switch : UserControl {

        /// <summary>
        /// Fills the port list, puts the sixteen lamps into their off state, hooks the output click
        /// handler, then starts the three loops that carry received data to the screen.
        /// </summary>
        public Switch() {
            InitializeComponent();
            comboBox1.Items.Clear();
            // Port names are sorted so the list order is stable; the first port is preselected
            // only when at least one exists.
            List<string> Ports = SerialPort.GetPortNames().ToList();
            Ports.Sort();
            foreach (string item in Ports) {
                comboBox1.Items.Add(item);
            }
            if (comboBox1.Items.Count > 0) {
                comboBox1.SelectedIndex = 0;
            }
            in1.SetLabel("X1");
            in2.SetLabel("X2");
            in3.SetLabel("X3");
            in4.SetLabel("X4");
            in5.SetLabel("X5");
            in6.SetLabel("X6");
            in7.SetLabel("X7");
            in8.SetLabel("X8");
            in1.SetStatus(false);
            in2.SetStatus(false);
            in3.SetStatus(false);
            in4.SetStatus(false);
            in5.SetStatus(false);
            in6.SetStatus(false);
            in7.SetStatus(false);
            in8.SetStatus(false);

            out1.SetLabel("Y1");
            out2.SetLabel("Y2");
            out3.SetLabel("Y3");
            out4.SetLabel("Y4");
            out5.SetLabel("Y5");
            out6.SetLabel("Y6");
            out7.SetLabel("Y7");
            out8.SetLabel("Y8");
            out1.SetStatus(false);
            out2.SetStatus(false);
            out3.SetStatus(false);
            out4.SetStatus(false);
            out5.SetStatus(false);
            out6.SetStatus(false);
            out7.SetStatus(false);
            out8.SetStatus(false);

            // Only out1 to out4 get the click handler, which matches the four registers
            // UcSwitchOutClick can address.
            out1.uCSwitchOutClick = UcSwitchOutClick;
            out2.uCSwitchOutClick = UcSwitchOutClick;
            out3.uCSwitchOutClick = UcSwitchOutClick;
            out4.uCSwitchOutClick = UcSwitchOutClick;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so Quetimer_Elapsed has
            // to reach controls through Dispatcher.Invoke.
            System.Timers.Timer Quetimer = new System.Timers.Timer();
            Quetimer.Interval = 10;
            Quetimer.Elapsed += Quetimer_Elapsed;
            Quetimer.Start();
            // Background loop that checks que1 every 2 ms and turns each received-frame entry into
            // a log line; it keeps running for as long as the process does.
            Task Quetask = new Task(() => {
                while (true) {
                    System.Threading.Thread.Sleep(2);
                    if (!que1.TryDequeue(out QueMode d)) continue;
                    RefreshInfo(d.type, d.msg);
                }
            });
            Quetask.Start();

            // DispatcherTimer ticks on the UI thread, so the log text built up by other threads is
            // written to the box in batches of at most one per 100 ms.
            TimerRefreshInfo = new DispatcherTimer();
            TimerRefreshInfo.Interval = TimeSpan.FromMilliseconds(100);
            TimerRefreshInfo.Tick += TimerRefreshInfo_Tick;
            TimerRefreshInfo.IsEnabled = true;

            // Makes sure a document exists before UserControl_Loaded adds the log paragraph to its
            // blocks.
            if (richTextBox1.Document == null) {
                richTextBox1.Document = new System.Windows.Documents.FlowDocument();
            }
        }

        #region 提示信息
        /// <summary>
        /// Tooltip texts that the imagetips MouseEnter handlers put into textBlock.
        /// </summary>
        string tipstr1 = "串口通信参数：上位机和模块之间能正常通信的参数，通信参数的站地址、波特率、校验位、停止位必须保证完全相同才能正常建立通信。";
        string tipstr2 = "参数设置：上位机已经和模块能正常通信，需要修改模块的通信参数，比如更改模块的站地址、波特率、校验位、停止位。";
        string tipstr3 = "无开关量输入时显示为灰白色，有开关量输入时显示为绿色";
        string tipstr4 = "开关量（继电器）输出状态：\r\n若为ON，则继电器COM与NC断开，COM与NO闭合，继电器为动作状态。\r\n若为OFF，则继电器COM与NC闭合，COM与NO断开，继电器为未动作状态。";
        #endregion

        #region log窗口数据刷新
        /// <summary>
        /// Drives the flush of InfoStr into paragraph.
        /// </summary>
        private DispatcherTimer TimerRefreshInfo;
        /// <summary>
        /// Log text waiting to be shown; it is written by RefreshInfo on any thread and emptied by
        /// the tick, both under lockobj.
        /// </summary>
        string InfoStr = "";

        /// <summary>
        /// Moves all pending text into one Run, so many log lines written between ticks cost only
        /// one inline and one scroll.
        /// </summary>
        private void TimerRefreshInfo_Tick(object sender, EventArgs e) {
            lock (lockobj) {
                if (InfoStr != "") {
                    System.Windows.Documents.Run run = new System.Windows.Documents.Run(InfoStr);
                    InfoStr = "";
                    paragraph.Inlines.Add(run);
                    richTextBox1.ScrollToEnd();

                    // Limits memory and layout cost: after 5000 runs the whole log is cleared
                    // rather than trimmed.
                    if (paragraph.Inlines.Count > 5000) {
                        paragraph.Inlines.Clear();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Device address for outgoing commands; every handler re-reads it from textBox1 before
        /// building a frame.
        /// </summary>
        int ModbusAddr = 1;
        /// <summary>
        /// Handshake between the senders and the receive timer: a sender stores the expected reply
        /// name, the timer replaces it with a "...成功" value when a matching frame arrives, and the
        /// sender checks that value after its wait and then clears it.
        /// </summary>
        string WaitFlag = "";
        /// <summary>
        /// Complete received frames waiting for Quetimer_Elapsed.
        /// </summary>
        ConcurrentQueue<byte[]> que = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Received frames as hex text, type 2, waiting for the log task.
        /// </summary>
        ConcurrentQueue<QueMode> que1 = new ConcurrentQueue<QueMode>();
        /// <summary>
        /// Guards InfoStr between RefreshInfo and the UI tick.
        /// </summary>
        object lockobj = new object();
        int xAddr = 0;
        int xBaudRateIndex = -1;
        int xParityIndex = -1;
        /// <summary>
        /// The single paragraph holding every log run; it is added to the document in
        /// UserControl_Loaded.
        /// </summary>
        System.Windows.Documents.Paragraph paragraph = new System.Windows.Documents.Paragraph();
        /// <summary>
        /// Set by the second press of the search button; the search loop reads it between attempts.
        /// </summary>
        bool StopSearch = false;
        /// <summary>
        /// Address taken from the first reply to the search query; it is used as the target of the
        /// follow-up parameter read.
        /// </summary>
        int 查询地址 = -1;
        /// <summary>
        /// Hex text of a partial frame kept by DataCallBack until its next chunk arrives.
        /// </summary>
        string byteTemp = "";
        /// <summary>
        /// True while the automatic status polling loop is meant to run.
        /// </summary>
        bool IsAuto = false;
        int AutoRound = 0;  //每次勾选加一，旧的轮询见到后退出

        /// <summary>
        /// Mirror the three send-option check boxes: SC1 picks the Send mode used for typed
        /// commands, SC2 adds timestamp and direction headers to the log, SC3 runs typed commands
        /// through Common.bucrc.
        /// </summary>
        bool SC1 = true;
        bool SC2 = true;
        bool SC3 = true;

        #region 方法

        /// <summary>
        /// Runs every 10 ms and handles each queued frame by the current WaitFlag. Only the branch
        /// named by WaitFlag inspects the frame, so a reply that arrives after its handler has
        /// cleared the flag is ignored.
        /// </summary>
        private void Quetimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            while (que.TryDequeue(out byte[] data)) {
                // Any exception, such as a frame shorter than the indexes read, is caught below
                // and that frame is dropped.
                try {
                    if (WaitFlag == "读数据") {
                        if (data[1] == 0x03 && data[2] == 0x04) {
                        }
                        WaitFlag = "";
                    } else if (WaitFlag == "恢复出厂设置") {
                        // A Modbus function 06 reply echoes the request, so success means the same
                        // register 0x000D and value 0x005A come back.
                        if (data[1] == 0x06 && data[2] == 0x00 && data[3] == 0x0D && data[4] == 0x00 && data[5] == 0x5A) {
                            WaitFlag = "恢复出厂设置成功";
                        }
                    } else if (WaitFlag == "重启") {
                        if (data[1] == 0x06 && data[2] == 0x00 && data[3] == 0x0E && data[4] == 0x00 && data[5] == 0x5A) {
                            WaitFlag = "重启成功";
                        }
                    } else if (WaitFlag == "读取参数") {
                        // Function 03 reply with 4 data bytes: bytes 3 and 4 hold the device
                        // address and the low byte of the second register holds the line settings.
                        // This branch leaves WaitFlag unchanged, so the caller's one-second delay
                        // alone ends it.
                        if (data[1] == 0x03 && data[2] == 0x04) {
                            string sAddr = Common.ByteToHex(new byte[] { data[3], data[4] });
                            int Addr = Convert.ToInt32(sAddr.Replace(" ", ""), 16);
                            // The settings byte as 8 binary digits: bits 7–6 give stop bits, bits
                            // 5–4 give parity and bits 3–0 give the baud code. For 0x03 this is
                            // "00000011", which gives 1 stop bit, no parity and 9600 baud.
                            string tmp = Convert.ToString(data[6], 2).PadLeft(8, '0');
                            int baudRate = getBaudRate(tmp.Substring(4, 4));
                            float stop = getStop(tmp.Substring(0, 2));
                            string parity = getParity(tmp.Substring(2, 2));
                            Dispatcher.Invoke(new Action(() => {
                                textBlock1.Text = "读取成功\n地址：" + Addr.ToString() + "\n波特率：" + baudRate.ToString() + "\n停止位：" + stop.ToString() + "\n校验位：" + parity;
                                tipsBorder1.Visibility = Visibility.Visible;
                            }));
                        }
                    } else if (WaitFlag == "读串口信息1") {
                        if (data[1] == 0x03 && data[2] == 0x04) {
                            string sAddr = Common.ByteToHex(new byte[] { data[3], data[4] });
                            int Addr = Convert.ToInt32(sAddr.Replace(" ", ""), 16);
                            string tmp = Convert.ToString(data[6], 2).PadLeft(8, '0');
                            int baudRate = getBaudRate(tmp.Substring(4, 4));
                            float stop = getStop(tmp.Substring(0, 2));
                            string parity = getParity(tmp.Substring(2, 2));
                            Dispatcher.Invoke(new Action(() => {
                                textBlock1.Text = "读取成功\n地址：" + Addr.ToString() + "\n波特率：" + baudRate.ToString() + "\n停止位：" + stop.ToString() + "\n校验位：" + parity;
                                tipsBorder1.Visibility = Visibility.Visible;
                            }));
                            WaitFlag = "读串口信息1成功";
                        }
                    } else if (WaitFlag == "设置串口信息") {
                        // A function 16 reply repeats start address 0x0000 and quantity 2; only
                        // the low bytes of both are checked.
                        if (data[1] == 0x10 && data[3] == 0x00 && data[5] == 0x02) {
                            WaitFlag = "设置串口信息成功";
                        } else {
                            // The async lambda runs on the UI thread, and Invoke returns once it
                            // reaches the await, so the timer thread is not held up during the
                            // three-second message.
                            Dispatcher.Invoke(new Func<Task>(async () => {
                                lbtips.Visibility = Visibility.Visible;
                                lbtips.Content = "设置串口信息失败";
                                await Task.Delay(3000);
                                lbtips.Visibility = Visibility.Collapsed;
                            }));
                        }
                    } else if (WaitFlag == "读温度") {
                        // Byte count 32 holds eight 4-byte values, each converted through
                        // HexToFloat and formatted to three decimals.
                        if (data[1] == 0x03 && data[2] == 32) {
                            List<string> Temps = new List<string>();
                            for (int j = 0; j < 8; j++) {
                                string temperature = Common.HexToFloat(Common.ByteToHex(new byte[] { data[3 + j * 4], data[4 + j * 4], data[5 + j * 4], data[6 + j * 4] })).ToString("0.000");
                                Temps.Add(temperature);
                            }
                            Dispatcher.Invoke(new Action(() => {
                            }));
                        }
                    } else if (WaitFlag == "校准配置") {
                        if (data[1] == 0x10 && data[3] == 0x10 && data[5] == 0x08) {
                            WaitFlag = "校准配置成功";
                        }
                    } else if (WaitFlag == "读校准") {
                        // Byte count 16 holds eight 2-byte registers. A leading hex digit of 8
                        // marks a negative value, and the other three digits are the magnitude in
                        // tenths.
                        if (data[1] == 0x03 && data[2] == 0x10) {
                            List<string> jzs = new List<string>();
                            for (int j = 0; j < 8; j++) {
                                string hex = Common.ByteToHex(new byte[] { data[3 + j * 2], data[4 + j * 2] });
                                string sign = "";
                                // For bytes 80 0F the leading 8 gives the minus sign and the
                                // remaining digits 00F give 15, shown as -1.5.
                                if (hex.Substring(0, 1) == "8") {
                                    sign = "-";
                                }
                                float value = Convert.ToInt32(("0" + hex.Substring(1)).Replace(" ", ""), 16) / 10.0f;
                                jzs.Add(sign + value.ToString());
                            }
                            Dispatcher.Invoke(new Action(() => {
                            }));
                        }
                    } else if (WaitFlag == "轮询查询") {
                        // The search query is answered by whatever device is on the line, and its
                        // real address is taken from byte 0 of the reply.
                        if (data[1] == 0x03 && data[2] == 0x02) {
                            查询地址 = Convert.ToInt32(data[0]);
                            WaitFlag = "轮询查询成功";
                        }
                    } else if (WaitFlag == "读DI") {
                        // Function 02 reply: byte 3 holds the eight input bits, with bit 0
                        // belonging to in1.
                        if (data[1] == 0x02 && data.Length >= 4) {
                            string tmp = Convert.ToString(data[3], 2).PadLeft(8, '0');
                            Dispatcher.Invoke(new Action(() => {
                                for (int i = 0; i < 8; i++) {
                                    UC.UCSwitchIn uc = DIpanel.FindName("in" + (i + 1).ToString()) as UC.UCSwitchIn;
                                    if (uc != null) {
                                        // Character 7 − i of the binary string is bit i. For 0x05
                                        // ("00000101") only in1 and in3 light up.
                                        if (tmp.Substring(8 - i - 1, 1) == "1") {
                                            uc.SetStatus(true);
                                        } else {
                                            uc.SetStatus(false);
                                        }
                                    }
                                }
                            }));
                        } else {
                            // Any other reply while inputs are awaited is taken to mean the module
                            // has no inputs, so all eight lamps are cleared.
                            RefreshInfo(0, "当前产品不支持开关量输入");
                            Dispatcher.Invoke(new Action(() => {
                                for (int i = 0; i < 8; i++) {
                                    UC.UCSwitchIn uc = DIpanel.FindName("in" + (i + 1).ToString()) as UC.UCSwitchIn;
                                    if (uc != null) {
                                        uc.SetStatus(false);
                                    }
                                }
                            }));
                        }
                    } else if (WaitFlag == "读DO") {
                        // Byte count 8 holds four registers; the low byte of each (bytes 4, 6, 8,
                        // 10) is 1 when out1 to out4 is on.
                        if (data[1] == 0x03 && data[2] == 0x08) {
                            Dispatcher.Invoke(new Action(() => {
                                if (data[4] == 1) {
                                    out1.SetStatus(true);
                                } else {
                                    out1.SetStatus(false);
                                }
                                if (data[6] == 1) {
                                    out2.SetStatus(true);
                                } else {
                                    out2.SetStatus(false);
                                }
                                if (data[8] == 1) {
                                    out3.SetStatus(true);
                                } else {
                                    out3.SetStatus(false);
                                }
                                if (data[10] == 1) {
                                    out4.SetStatus(true);
                                } else {
                                    out4.SetStatus(false);
                                }
                            }));
                        } else {
                            // Any other reply while outputs are awaited clears all eight output
                            // lamps and logs that outputs are not supported.
                            RefreshInfo(0, "当前产品不支持开关量输出");
                            Dispatcher.Invoke(new Action(() => {
                                out1.SetStatus(false);
                                out2.SetStatus(false);
                                out3.SetStatus(false);
                                out4.SetStatus(false);
                                out5.SetStatus(false);
                                out6.SetStatus(false);
                                out7.SetStatus(false);
                                out8.SetStatus(false);
                            }));
                        }
                    } else if (WaitFlag == "设置DO") {
                        // Only the function code is compared, so any 06 reply counts as a
                        // successful output write.
                        if (data[1] == 0x06) {
                            WaitFlag = "设置DO成功";
                        }
                    }
                } catch {

                }
            }
        }
        /// <summary>
        /// Turns the 4-bit baud code from the settings byte into a rate. Codes 0000–0111 map to
        /// 1200–115200, and higher codes also give 115200.
        /// </summary>
        private int getBaudRate(string index) {
            int BaudRate = 9600;
            switch (index) {
                case "0000":
                    BaudRate = 1200;
                    break;
                case "0001":
                    BaudRate = 2400;
                    break;
                case "0010":
                    BaudRate = 4800;
                    break;
                case "0011":
                    BaudRate = 9600;
                    break;
                case "0100":
                    BaudRate = 19200;
                    break;
                case "0101":
                    BaudRate = 38400;
                    break;
                case "0110":
                    BaudRate = 57600;
                    break;
                case "0111":
                    BaudRate = 115200;
                    break;
                default:
                    BaudRate = 115200;
                    break;
            }
            return BaudRate;
        }
        /// <summary>
        /// Inverse of getBaudRate for list positions 0–7 of comboBox7; any other position,
        /// including -1 for no selection, gives 0011 (9600).
        /// </summary>
        private string setBaudRate(int index) {
            string BaudRate = "0011";
            if (index == 0) {
                BaudRate = "0000";
            } else if (index == 1) {
                BaudRate = "0001";
            } else if (index == 2) {
                BaudRate = "0010";
            } else if (index == 3) {
                BaudRate = "0011";
            } else if (index == 4) {
                BaudRate = "0100";
            } else if (index == 5) {
                BaudRate = "0101";
            } else if (index == 6) {
                BaudRate = "0110";
            } else if (index == 7) {
                BaudRate = "0111";
            }
            return BaudRate;
        }
        /// <summary>
        /// Decodes the two stop-bit bits; both 00 and 11 mean one stop bit.
        /// </summary>
        private float getStop(string index) {
            float StopBits = 1;
            if (index == "00" || index == "11") {
                StopBits = 1;
            } else if (index == "10") {
                StopBits = 2;
            } else if (index == "01") {
                StopBits = 1.5f;
            }
            return StopBits;
        }
        /// <summary>
        /// Encodes comboBox5 positions 0, 1, 2 as 1, 2 and 1.5 stop bits in the bit form that
        /// getStop reads back.
        /// </summary>
        private string setStop(int index) {
            string StopBits = "00";
            if (index == 0) {
                StopBits = "00";
            } else if (index == 1) {
                StopBits = "10";
            } else if (index == 2) {
                StopBits = "01";
            }
            return StopBits;
        }
        /// <summary>
        /// Decodes the two parity bits; both 00 and 11 mean no parity.
        /// </summary>
        private string getParity(string index) {
            string ParityCheck = "无校验";
            if (index == "00" || index == "11") {
                ParityCheck = "无校验";
            } else if (index == "10") {
                ParityCheck = "Even";
            } else if (index == "01") {
                ParityCheck = "Odd";
            }
            return ParityCheck;
        }
        /// <summary>
        /// Encodes comboBox6 positions 0, 1, 2 as none, even and odd in the bit form that getParity
        /// reads back.
        /// </summary>
        private string setParity(int index) {
            string ParityCheck = "00";
            if (index == 0) {
                ParityCheck = "00";
            } else if (index == 1) {
                ParityCheck = "10";
            } else if (index == 2) {
                ParityCheck = "01";
            }
            return ParityCheck;
        }
        /// <summary>
        /// Writes 0x5A to register 0x000E to restart the module, then waits one second for
        /// Quetimer_Elapsed to report the echo.
        /// </summary>
        private async void 重启Click(object sender, MouseButtonEventArgs e) {
            try {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            } catch {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            // Address 1 gives "01 06 00 0E 00 5A" before Common.bucrc is applied.
            string cmd = ModbusAddr.ToString("X2") + " 06 00 0E 00 5A";
            cmd = Common.bucrc(cmd);
            WaitFlag = "重启";
            if (Common.sp1 == null)
                return;
            int res = Common.sp1.Send(cmd, 2);
            if (res > 0) {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            if (WaitFlag == "重启成功") {
                RefreshInfo(0, "重启成功");
            }
            WaitFlag = "";
        }
        /// <summary>
        /// Appends one log entry under lockobj, so it can be called from the UI thread, the log
        /// task or the timer thread. With SC2 off only the bare message is kept.
        /// </summary>
        private void RefreshInfo(int type, string msg) {
            lock (lockobj) {
                string line = "";
                if (SC2) {
                    line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "]\n";
                    if (type == 0) {
                        line += "信息: ";
                    } else if (type == 1) {
                        line += "发→◇ ";
                    } else if (type == 2) {
                        line += "收←◆ ";
                    }
                }
                line += msg + "\n";
                InfoStr += line;
            }
        }
        /// <summary>
        /// Reads holding registers 0 and 1 (address and settings); the result is shown by the
        /// "读取参数" branch of Quetimer_Elapsed.
        /// </summary>
        private async void 读取参数Click(object sender, MouseButtonEventArgs e) {
            try {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            } catch {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 03 00 00 00 02";
            cmd = Common.bucrc(cmd);
            WaitFlag = "读取参数";
            if (Common.sp1 == null)
                return;
            int res = Common.sp1.Send(cmd, 2);
            if (res > 0) {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            WaitFlag = "";
        }
        /// <summary>
        /// Writes a new address and line settings, and on success switches the local port to match,
        /// reopens it and restarts the module so the new values take effect. The new address must
        /// be an integer from 1 to 247.
        /// </summary>
        private async void 设置Click(object sender, MouseButtonEventArgs e) {
            try {
                int nAddr = Convert.ToInt32(numericUpDown1.Text.Trim());
                if (nAddr < 1 || nAddr > 247) {
                    MessageBox.Show("设备地址从1到247");
                    return;
                }
            } catch {
                MessageBox.Show("请填写正确的设备地址，填整数");
                return;
            }
            try {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            } catch {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            if (Common.sp1 == null)
                return;
            // Function 16 frame writing two registers from 0 with 4 data bytes: register 0 is the
            // new address and register 1 is the settings byte.
            string cmd = ModbusAddr.ToString("X2") + " 10 00 00 00 02 04 ";

            string dz = "00 " + Convert.ToInt32(numericUpDown1.Text.Trim()).ToString("X2");

            // Stop, parity and baud bits are joined into one byte. Positions 0, 0, 3 give "00" +
            // "00" + "0011" = 3, sent as "00 03".
            string tmp = setStop(comboBox5.SelectedIndex) + setParity(comboBox6.SelectedIndex) + setBaudRate(comboBox7.SelectedIndex);
            tmp = Convert.ToInt32(tmp, 2).ToString("X2");
            tmp = "00 " + tmp;

            cmd = cmd + dz + " " + tmp;
            cmd = Common.bucrc(cmd);
            WaitFlag = "设置串口信息";
            lbtips.Visibility = Visibility.Visible;
            lbtips.Content = "设置串口信息";
            int res = Common.sp1.Send(cmd, 2);
            if (res > 0) {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);

            // The local port controls take the newly written values so the next open uses them.
            if (WaitFlag == "设置串口信息成功") {
                RefreshInfo(0, "设置串口信息成功");
                textBox1.Text = numericUpDown1.Text.Trim();
                comboBox2.SelectedIndex = comboBox7.SelectedIndex; //波特率
                comboBox3.SelectedIndex = comboBox6.SelectedIndex; //效验位
                // comboBox5 and comboBox4 list stop-bit choices in different orders, so positions
                // 1 and 2 are swapped.
                if (comboBox5.SelectedIndex == 0) {
                    comboBox4.SelectedIndex = 0;
                } else if (comboBox5.SelectedIndex == 1) {
                    comboBox4.SelectedIndex = 2;
                } else if (comboBox5.SelectedIndex == 2) {
                    comboBox4.SelectedIndex = 1;
                }
                // If the port is open it is closed and reopened after 500 ms, so the reopened port
                // uses the new settings; a closed port is simply opened.
                if (button2.Content.ToString() == "关闭串口") {
                    button2_Click(null, null);
                    await Task.Delay(500);
                }
                if (button2.Content.ToString() == "打开串口") {
                    button2_Click(null, null);
                }
                await Task.Delay(1000);
                lbtips.Content = "设备重启中...";
                try {
                    ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
                } catch {
                    ModbusAddr = 1;
                }
                // The restart is sent to the new address taken from textBox1, with 1 used when
                // that text does not parse, and is given two seconds to answer.
                cmd = ModbusAddr.ToString("X2") + " 06 00 0E 00 5A";
                cmd = Common.bucrc(cmd);
                WaitFlag = "重启";
                if (Common.sp1 == null) {
                    return;
                }
                res = Common.sp1.Send(cmd, 2);
                if (res > 0) {
                    RefreshInfo(1, cmd);
                }
                await Task.Delay(2000);
                if (WaitFlag == "重启成功") {
                    RefreshInfo(0, "重启成功");
                    lbtips.Content = "设备重启成功";
                } else {
                    lbtips.Content = "设备重启超时";
                }
                await Task.Delay(2000);
                lbtips.Visibility = Visibility.Collapsed;
            } else {
                lbtips.Visibility = Visibility.Visible;
                lbtips.Content = "设置串口信息超时";
                await Task.Delay(3000);
                lbtips.Visibility = Visibility.Collapsed;
            }
            WaitFlag = "";
        }
        /// <summary>
        /// Writes 0x5A to register 0x000D to restore factory settings, then waits one second for
        /// the echo.
        /// </summary>
        private async void 恢复出厂Click(object sender, MouseButtonEventArgs e) {
            try {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            } catch {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string cmd = ModbusAddr.ToString("X2") + " 06 00 0D 00 5A";
            cmd = Common.bucrc(cmd);
            WaitFlag = "恢复出厂设置";
            if (Common.sp1 == null)
                return;
            int res = Common.sp1.Send(cmd, 2);
            if (res > 0) {
                RefreshInfo(1, cmd);
            }
            await Task.Delay(1000);
            if (WaitFlag == "恢复出厂设置成功") {
                RefreshInfo(0, "恢复出厂设置成功");
            }
            WaitFlag = "";
        }

        /// <summary>
        /// Any text that Convert.ToInt32 rejects, including an empty box, is replaced with "1".
        /// </summary>
        private void textBox1_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                Convert.ToInt32(textBox1.Text);
            } catch {
                textBox1.Text = "1";
            }
        }

        /// <summary>
        /// Places the shared tooltip just below and to the right of the hovered icon by using a
        /// top-left margin inside SwitchGrid; the other three icon pairs do the same with their own
        /// text.
        /// </summary>
        private void imagetips1_MouseEnter(object sender, MouseEventArgs e) {
            Point p = GetRelativePosition(imagetips1, SwitchGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr1;
            tipsBorder.Margin = new Thickness(p.X + imagetips1.Width, p.Y + imagetips1.Height, 0, 0);
        }

        private void imagetips1_MouseLeave(object sender, MouseEventArgs e) {
            tipsBorder.Visibility = Visibility.Collapsed;
        }

        private void imagetips2_MouseEnter(object sender, MouseEventArgs e) {
            Point p = GetRelativePosition(imagetips2, SwitchGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr2;
            tipsBorder.Margin = new Thickness(p.X + imagetips2.Width, p.Y + imagetips2.Height, 0, 0);
        }

        private void imagetips2_MouseLeave(object sender, MouseEventArgs e) {
            tipsBorder.Visibility = Visibility.Collapsed;
        }

        private void imagetips3_MouseEnter(object sender, MouseEventArgs e) {
            Point p = GetRelativePosition(imagetips3, SwitchGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr3;
            tipsBorder.Margin = new Thickness(p.X + imagetips3.Width, p.Y + imagetips3.Height, 0, 0);
        }

        private void imagetips3_MouseLeave(object sender, MouseEventArgs e) {
            tipsBorder.Visibility = Visibility.Collapsed;
        }

        private void imagetips4_MouseEnter(object sender, MouseEventArgs e) {
            Point p = GetRelativePosition(imagetips4, SwitchGrid);
            tipsBorder.Visibility = Visibility.Visible;
            tipsBorder.Height = 130;
            tipsBorder.Width = 330;
            textBlock.Text = tipstr4;
            tipsBorder.Margin = new Thickness(p.X + imagetips4.Width, p.Y + imagetips4.Height, 0, 0);
        }

        private void imagetips4_MouseLeave(object sender, MouseEventArgs e) {
            tipsBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the top-left corner of element in ancestor coordinates. TransformToAncestor
        /// throws InvalidOperationException when ancestor is not an ancestor of element, and the
        /// method then reports it and returns (0, 0).
        /// </summary>
        private Point GetRelativePosition(UIElement element, UIElement ancestor) {
            try {
                GeneralTransform transform = element.TransformToAncestor(ancestor);
                return transform.Transform(new Point(0, 0));
            } catch (System.InvalidOperationException ex) {
                MessageBox.Show("获取位置失败：" + ex.Message);
                return new Point(0, 0);
            }
        }

        /// <summary>
        /// Hides the result box shown by parameter reads and by a failed search.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) {
            tipsBorder1.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the port list the same way the constructor does.
        /// </summary>
        private void button1_Click(object sender, MouseButtonEventArgs e) {
            comboBox1.Items.Clear();
            List<string> Ports = SerialPort.GetPortNames().ToList();
            Ports.Sort();
            foreach (string item in Ports) {
                comboBox1.Items.Add(item);
            }
            if (comboBox1.Items.Count > 0) {
                comboBox1.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Toggles the port using the button caption as its state. Any previous helper is closed
        /// before a new one is built from the four port controls.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e) {
            if (button2.Content.ToString() == "打开串口") {
                if (Common.sp1 != null) {
                    Common.sp1.Close();
                }
                // Positions 1 and 2 of comboBox3 are swapped before being passed as the parity
                // argument; the search loop undoes the same swap with 3 - i when it builds its log
                // label.
                int index = comboBox3.SelectedIndex;
                if (index == 1) {
                    index = 2;
                } else if (index == 2) {
                    index = 1;
                }
                Common.sp1 = new SerialportHelper(comboBox1.Text, Convert.ToInt32(comboBox2.Text), index, comboBox4.SelectedIndex);
                bool res = Common.sp1.Open();
                if (res) {
                    // The receive callback is attached only after Open succeeds.
                    Common.sp1.cb = DataCallBack;
                    RefreshInfo(0, "串口打开成功");
                    button2.Content = "关闭串口";
                } else {
                    RefreshInfo(0, "串口打开失败");
                }
            } else if (button2.Content.ToString() == "关闭串口") {
                if (Common.sp1 != null) {
                    Common.sp1.Close();
                }
                RefreshInfo(0, "串口关闭成功");
                button2.Content = "打开串口";
            }
        }
        /// <summary>
        /// Tries every parity, baud rate and stop-bit setting until a device answers, and a second
        /// press stops the search. With eight baud entries this is 3 × 8 × 3 = 72 attempts.
        /// </summary>
        private async void button4_Click(object sender, RoutedEventArgs e) {
            查询地址 = -1;
            if (button4.Content.ToString() == "查找设备") {
                StopSearch = false;
                button4.Content = "停止";
            } else {
                StopSearch = true;
                button4.Content = "查找设备";
                return;
            }

            for (int i = 0; i < 3; i++) {
                for (int j = 0; j < comboBox2.Items.Count; j++) {
                    for (int ii = 0; ii <= 2; ii++) {
                        if (Common.sp1 != null) {
                            Common.sp1.Close();
                            // Each attempt closes and disposes the previous port before opening
                            // the next setting.
                            Common.sp1.sp.Dispose();
                        }
                        Common.sp1 = new SerialportHelper(comboBox1.Text, Convert.ToInt32((comboBox2.Items[j] as ComboBoxItem).Content), i, ii);
                        bool res = Common.sp1.Open();
                        if (res) {
                            Common.sp1.cb = DataCallBack;
                            RefreshInfo(0, "串口打开成功：" + comboBox1.Text + "," + (comboBox2.Items[j] as ComboBoxItem).Content?.ToString() + "," + (comboBox3.Items[i == 0 ? 0 : 3 - i] as ComboBoxItem).Content?.ToString() + "," + (comboBox4.Items[ii] as ComboBoxItem).Content?.ToString());
                            await Task.Delay(50);
                            WaitFlag = "轮询查询";
                            // The first query goes to address FF so that a device with any address
                            // can answer.
                            string cmd = "FF 03 00 00 00 01";
                            cmd = Common.bucrc(cmd);
                            int ress = Common.sp1.Send(cmd, 2);
                            if (ress > 0) {
                                RefreshInfo(1, cmd);
                            }
                            // Waits up to 30 × 10 ms for Quetimer_Elapsed to set the success flag;
                            // Task.Run keeps the UI thread free during the wait.
                            await Task.Run(async () => {
                                int count = 30;
                                while (!(WaitFlag == "轮询查询成功" || count <= 0)) {
                                    await Task.Delay(10);
                                    count--;
                                }
                            });
                            if (WaitFlag == "轮询查询成功") {
                                // The found address is then read for its settings, which the
                                // "读串口信息1" branch displays.
                                cmd = 查询地址.ToString("X2") + " 03 00 00 00 02";
                                cmd = Common.bucrc(cmd);
                                WaitFlag = "读串口信息1";
                                ress = Common.sp1.Send(cmd, 2);
                                if (ress > 0) {
                                    RefreshInfo(1, cmd);
                                }
                                await Task.Run(async () => {
                                    int count = 30;
                                    while (!(WaitFlag == "读串口信息1成功" || count <= 0)) {
                                        await Task.Delay(10);
                                        count--;
                                    }
                                });
                                if (WaitFlag == "读串口信息1成功") {
                                    RefreshInfo(0, "搜索设备成功");
                                    button4.Content = "查找设备";
                                    return;
                                }
                            }
                            // The stop request is checked only at the end of an attempt, so a
                            // pressed stop takes effect after the current wait.
                            if (StopSearch) {
                                return;
                            }
                        } else {
                            RefreshInfo(0, "串口打开失败");
                        }
                    }
                }
            }
            // Reached only when every combination fails without a stop request.
            tipsBorder1.Visibility = Visibility.Visible;
            textBlock1.Text = "该总线上未查询到有设备!\r\n建议您：\r\n1、检查COM口是否正确\r\n2、更换USB转485模块检查通信接线\r\n3、RS485总线上只有一个设备连接\r\n请检查以上几点后再试";
            StopSearch = true;
            button4.Content = "查找设备";
        }
        /// <summary>
        /// Receives raw chunks from the serial helper and rebuilds Modbus frames. A function 03
        /// chunk of the expected length is queued directly, a shorter one is saved in byteTemp, and
        /// any other chunk is joined to byteTemp and queued as one frame.
        /// </summary>
        private void DataCallBack(byte[] data) {
            try {
                if (data[1] == 0x03) {
                    // A 03 reply holds address, function, count, data and two check bytes, so a
                    // byte count of 4 gives 9 bytes in total.
                    int le = Convert.ToInt32(data[2]) + 5;
                    string linshi = Common.ByteToHex(data);
                    if (data.Length == le) {
                        que1.Enqueue(new QueMode() {
                            type = 2,
                            msg = linshi
                        });
                        que.Enqueue(data);
                        byteTemp = "";
                    } else {
                        byteTemp = linshi;
                    }
                } else {
                    // Covers both the tail of a split 03 reply and complete replies of other
                    // functions, which are queued alone because byteTemp is empty.
                    string data1 = Common.ByteToHex(data);
                    byteTemp = (byteTemp + " " + data1).Trim();
                    byte[] packet = Common.HextoByte(byteTemp);
                    que1.Enqueue(new QueMode() {
                        type = 2,
                        msg = byteTemp
                    });
                    que.Enqueue(packet);
                    byteTemp = "";
                }
            } catch {

            }
        }
        /// <summary>
        /// Sets up the log paragraph; the Contains check stops it from being added twice when
        /// Loaded fires again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            paragraph.Margin = new Thickness(0);
            paragraph.LineHeight = 25;
            System.Windows.Documents.Run run = new System.Windows.Documents.Run("");
            InfoStr = "";
            paragraph.Inlines.Add(run);
            if (!richTextBox1.Document.Blocks.Contains(paragraph))
                richTextBox1.Document.Blocks.Add(paragraph);
        }
        /// <summary>
        /// While checked, repeatedly reads the inputs and then the outputs. The loop stops when the
        /// box is unchecked, the port closes or a newer round starts.
        /// </summary>
        private async void CircleCheck_Click(object sender, RoutedEventArgs e) {
            if (CircleCheck.IsChecked == true) {
                try {
                    ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
                } catch {
                    MessageBox.Show("左上串口设置请填写正确的modbus地址");
                    return;
                }
                IsAuto = true;
                // Each check captures a new round number, so an older loop still waiting in
                // Task.Delay exits when it sees AutoRound has changed.
                int round = ++AutoRound;
                string cmd = "";
                int ress = 0;
                while (IsAuto && round == AutoRound) {
                    if (Common.sp1 == null || !Common.sp1.GetStatus()) {
                        break;
                    }
                    //读DI
                    cmd = ModbusAddr.ToString("X2") + " 02 00 10 00 08";
                    cmd = Common.bucrc(cmd);
                    WaitFlag = "读DI";
                    ress = Common.sp1.Send(cmd, 2);
                    if (ress > 0) {
                        RefreshInfo(1, cmd);
                    }
                    // Each read waits half the Numeric value in tenths of a second; a value of 10
                    // gives 500 ms.
                    await Task.Delay(Numeric.GetNum() * 100 / 2);
                    //读DO
                    cmd = ModbusAddr.ToString("X2") + " 03 00 A0 00 04";
                    cmd = Common.bucrc(cmd);
                    WaitFlag = "读DO";
                    ress = Common.sp1.Send(cmd, 2);
                    if (ress > 0) {
                        RefreshInfo(1, cmd);
                    }
                    await Task.Delay(Numeric.GetNum() * 100 / 2);
                }
                WaitFlag = "";
            } else {
                IsAuto = false;
            }
        }
        /// <summary>
        /// Toggles one relay by writing its register, A0 to A3 for out1 to out4. It is refused
        /// while polling runs, because the poll would overwrite WaitFlag.
        /// </summary>
        public async void UcSwitchOutClick(UC.UCSwitchOut uc, bool IsOn) {
            if (IsAuto) {
                MessageBox.Show("请先停止\"自动刷新状态\"");
                return;
            }
            try {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            } catch {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            string RamAddr = "";
            string DoSwitch = "";
            switch (uc.Name) {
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
            // IsOn is the current state, so an off relay is sent 1 and an on relay is sent 0.
            if (IsOn == false) {
                DoSwitch = "01";
            } else {
                DoSwitch = "00";
            }

            string cmd = ModbusAddr.ToString("X2") + " 06 00 " + RamAddr + " 00 " + DoSwitch;
            cmd = Common.bucrc(cmd);
            WaitFlag = "设置DO";
            if (Common.sp1 == null)
                return;
            int ress = Common.sp1.Send(cmd, 2);
            if (ress > 0) {
                RefreshInfo(1, cmd);
            }
            // Waits up to 20 × 10 ms on a pool thread; the lamp changes only when the device
            // confirms.
            await Task.Run(() => {
                int count = 20;
                while (WaitFlag != "设置DO成功" && count > 0) {
                    count--;
                    System.Threading.Thread.Sleep(10);
                }
            });
            if (WaitFlag == "设置DO成功") {
                uc.SetStatus(!IsOn);
            }
            WaitFlag = "";
        }

        #endregion

        /// <summary>
        /// Turning SC1 off also turns SC3 off, so SC3 is never left on without SC1 through these
        /// boxes.
        /// </summary>
        private void sCheck1_Click(object sender, RoutedEventArgs e) {
            SC1 = sCheck1.IsChecked.Value;

            if (sCheck1.IsChecked == false) {
                sCheck3.IsChecked = false;
                SC3 = false;
            }
        }

        private void sCheck2_Click(object sender, RoutedEventArgs e) {
            SC2 = sCheck2.IsChecked.Value;
        }

        /// <summary>
        /// Turning SC3 on also turns SC1 on, keeping the same pairing from the other side.
        /// </summary>
        private void sCheck3_Click(object sender, RoutedEventArgs e) {
            SC3 = sCheck3.IsChecked.Value;
            if (sCheck3.IsChecked == true) {
                sCheck1.IsChecked = true;
                SC1 = true;
            }
        }

        /// <summary>
        /// Sends the text typed in SendTextBox as a command when the port is open, logging it as
        /// sent when Send returns a positive count.
        /// </summary>
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            string cmd = SendTextBox.Text.Trim();
            if (cmd == "") {
                return;
            }

            if (Common.sp1 == null || !Common.sp1.GetStatus()) {
                return;
            }

            try {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            } catch {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }

            // SC1 selects Send mode 3 or mode 2, and in both branches SC3 decides whether the text
            // goes through Common.bucrc first.
            if (!SC1) {
                if (SC3) {
                    cmd = Common.bucrc(cmd);
                }
                int ress = Common.sp1.Send(cmd, 3);
                if (ress > 0) {
                    RefreshInfo(1, cmd);
                }
            } else {
                if (SC3) {
                    cmd = Common.bucrc(cmd);
                }
                int ress = Common.sp1.Send(cmd, 2);
                if (ress > 0) {
                    RefreshInfo(1, cmd);
                }
            }
        }
    }
}
