/*
 * Drives a Modbus temperature and humidity module over a serial port from a WPF user control. User
 * actions build hex command strings, append a CRC through Common.bucrc and send them on the shared
 * Common.sp1 port. Replies come back through DataCallBack, which logs them and queues the raw
 * bytes; a 10 ms timer drains that queue and reads each frame according to WaitFlag, which every
 * sending handler sets just before it sends. Log lines pass through a second queue and a
 * background task into InfoStr, and a 100 ms dispatcher timer moves that text into the rich text
 * box. A 250 ms timer repeats the read command while continuous reading is on, and the device
 * search steps through parity and baud combinations, waiting for WaitFlag to change.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using 卡轨式温湿度上位机;
using System.Windows.Documents;

namespace TalleRel.SubScene2
{
    /// <summary>
    /// TandH.xaml 的交互逻辑
    /// </summary>
    public partial class TandH : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Fires OnTimedEvent every 250 ms while checkBox1 is checked; the constructor creates it
        /// disabled.
        /// </summary>
        Timer ThreadTimer = null;
        Task 连续读task = null;

        /// <summary>
        /// Latest humidity register bytes (big-endian) from continuous reading;
        /// TimerRefreshInfo_Tick shows them only while bytewendu is also non-null.
        /// </summary>
        byte[] byteshidu = null;

        /// <summary>
        /// Runs on the UI thread, so the log box and value text boxes are updated there without
        /// Dispatcher.Invoke.
        /// </summary>
        System.Windows.Threading.DispatcherTimer TimerRefreshInfo;

        String tipstr1 = "串口通信参数：上位机和模块之间能正常通信的参数，通信参数的站地址、波特率、校验位、停止位必须保证完全相同才能正常建立通信。";
        String tipstr2 = "参数设置：上位机已经和模块能正常通信，需要修改模块的通信参数，比如更改模块的站地址、波特率、校验位、停止位。";

        /// <summary>
        /// Log text waiting to be shown; RefreshInfo appends to it and TimerRefreshInfo_Tick
        /// empties it, both under lockobj.
        /// </summary>
        String InfoStr = "";
        /// <summary>
        /// Modbus slave address taken from textBox1 and written as two hex digits at the start of
        /// each command, e.g. 1 becomes "01".
        /// </summary>
        int ModbusAddr = 1;
        /// <summary>
        /// Names the reply currently expected; Quetimer_Elapsed picks its parsing branch from it.
        /// Some branches reset it to "" after one frame, and others set a value ending in 成功 that
        /// button4_Click waits for. When it matches no branch, frames are only logged.
        /// </summary>
        String WaitFlag = "";

        /// <summary>
        /// Raw received frames, filled by DataCallBack and consumed by Quetimer_Elapsed.
        /// </summary>
        ConcurrentQueue<byte[]> que = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// Log entries (type 0 info, 1 sent, 2 received), consumed by the endless task started in
        /// the constructor.
        /// </summary>
        ConcurrentQueue<QueMode> que1 = new ConcurrentQueue<QueMode>();

        /// <summary>
        /// Guards InfoStr between the background log task and the dispatcher tick, which run on
        /// different threads.
        /// </summary>
        private object lockobj = new object();

        /// <summary>
        /// CRC-completed read command for continuous reading, built once in
        /// checkBox1_CheckedChanged.
        /// </summary>
        String ThreadCmd = "";
        /// <summary>
        /// Read only by 连续读_task, where it ends the loop.
        /// </summary>
        bool StopFlag = false;

        /// <summary>
        /// Latest temperature register bytes from continuous reading; cleared when continuous
        /// reading is turned off.
        /// </summary>
        byte[] bytewendu = null;

        /// <summary>
        /// Fills the port list, sets default selections, starts the frame-queue timer and the log
        /// task, and prepares the two other timers.
        /// </summary>
        public TandH()
        {
            InitializeComponent();

            // Sorted with the default string comparer, so "COM10" comes before "COM2"; the first
            // entry is preselected.
            List<string> ls = SerialPort.GetPortNames().ToList();
            ls.Sort();
            foreach (string sName in ls)
            {
                comboBox1.Items.Add(sName);
            }

            if (comboBox1.Items.Count > 0)
            {
                comboBox1.SelectedIndex = 0;
            }

            comboBox2.SelectedItem = "9600";

            comboBox3.SelectedIndex = 0;

            comboBox4.SelectedIndex = 0;

            comboBox7.SelectedItem = "9600";

            comboBox6.SelectedIndex = 0;

            comboBox5.SelectedIndex = 0;

            // Elapsed runs on thread-pool threads, so frame handling in Quetimer_Elapsed touches
            // controls only through Dispatcher.Invoke.
            System.Timers.Timer Quetimer = new System.Timers.Timer();
            Quetimer.Interval = 10;
            Quetimer.Elapsed += Quetimer_Elapsed;
            Quetimer.Start();

            // Never ends. The 2 ms sleep keeps an empty queue from spinning a core, and each entry
            // is formatted by RefreshInfo.
            Task Quetask = new Task(() => {
                while (true)
                {
                    System.Threading.Thread.Sleep(2);
                    if (!que1.TryDequeue(out QueMode mode))
                        continue;
                    RefreshInfo(mode.type, mode.msg);
                }
            
            });
            Quetask.Start();

            // 初始化Timer以及定时事件ThreadTimer_Tick
            ThreadTimer = new System.Timers.Timer();
            // Stays off until checkBox1 is checked.
            ThreadTimer.Enabled = false;
            ThreadTimer.Interval = 250;//执行间隔时间,单位为毫秒
            ThreadTimer.Elapsed += OnTimedEvent;
            ThreadTimer.AutoReset = true;

            TimerRefreshInfo = new System.Windows.Threading.DispatcherTimer();
            TimerRefreshInfo.Interval = TimeSpan.FromMilliseconds(100);
            TimerRefreshInfo.Tick += TimerRefreshInfo_Tick;
            TimerRefreshInfo.IsEnabled = true;

            // Makes sure a FlowDocument exists before UserControl_Loaded adds paragraph to it.
            if (richTextBox1.Document == null)
            {
                richTextBox1.Document = new System.Windows.Documents.FlowDocument();
            }
        }
        /// <summary>
        /// The only paragraph in the log; every batch of text becomes one Run in it.
        /// </summary>
        Paragraph paragraph = new Paragraph();

        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree; the Contains check
        /// keeps the paragraph from being added twice.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            paragraph.Margin = new Thickness(0, 0, 0, 0);
            paragraph.LineHeight = 25;
            Run run = new Run("");

            InfoStr = "";
            paragraph.Inlines.Add(run);
            if (!richTextBox1.Document.Blocks.Contains(paragraph))
            {
                richTextBox1.Document.Blocks.Add(paragraph);
            }
        }

        /// <summary>
        /// Moves all text queued since the last tick into one Run, so a burst of log lines costs
        /// one UI update every 100 ms.
        /// </summary>
        private void TimerRefreshInfo_Tick(object sender, EventArgs e)
        {
            lock (lockobj)
            {
                if (InfoStr != "")
                {
                    String temp = InfoStr;

                    // Cleared inside the lock, so text appended after this point waits for the
                    // next tick.
                    InfoStr = "";

                    Run run = new Run(temp);

                    paragraph.Inlines.Add(run);

                    richTextBox1.ScrollToEnd();

                    // Past 5000 runs the whole log is wiped, not trimmed.
                    if (paragraph.Inlines.Count > 5000)
                    {
                        paragraph.Inlines.Clear();
                    }
                }
            }
            // Registers are big-endian, so the two bytes are reversed for BitConverter on a
            // little-endian machine and divided by 10. Example: 0x00 0xF4 gives 244, shown as
            // 24.4.
            if (bytewendu != null && byteshidu != null) {
                textBox2.Text = (BitConverter.ToInt16(bytewendu.Reverse().ToArray(),0)/10f).ToString();
                textBox3.Text = (BitConverter.ToInt16(byteshidu.Reverse().ToArray(), 0) / 10f).ToString();
            }
        }

        /// <summary>
        /// Indexes assume a Modbus RTU frame: [0] address, [1] function code, [2] data byte count,
        /// data after. A short frame throws, the empty catch skips it, and the next frame is
        /// handled.
        /// </summary>
        private void Quetimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            while (que.TryDequeue(out byte[] temp))
            {
                try {
                    if (WaitFlag == "读数据")
                    {
                        // Function 3 with 4 data bytes: two registers, temperature then humidity.
                        if(temp[1] == 0x03 && temp[2] == 0x04)
                        {
                            //1、温度  2、湿度
                            byte[] bytewendu = new byte[2] { temp[3], temp[4] };
                            byte[] byteshidu = new byte[2] { temp[5], temp[6] };
                            this.Dispatcher.Invoke(() =>
                            {
                                textBox2.Text = (BitConverter.ToInt16(bytewendu.Reverse().ToArray(), 0) / 10f).ToString();
                                textBox3.Text = (BitConverter.ToInt16(byteshidu.Reverse().ToArray(), 0) / 10f).ToString();
                            });
                            this.Dispatcher.Invoke(() =>
                            {
                            });
                        }
                        // Reset after any frame, so a non-matching reply also ends the wait and
                        // only the first frame counts.
                        WaitFlag = "";
                    }
                    else if (WaitFlag == "连续读数据") {
                        // Only stores the bytes; the dispatcher tick displays them. WaitFlag is
                        // not reset because OnTimedEvent sets it again every period.
                        if (temp[1] == 0x03 && temp[2] == 0x04)
                        {
                            this.bytewendu = new byte[2] { temp[3], temp[4] };
                            this.byteshidu = new byte[2] { temp[5], temp[6] };
                        }
                    }
                    else if (WaitFlag == "读串口信息"){
                        //通信参数配置
                        if (temp[1] == 0x03 && temp[2] == 0x06)
                        {
                            // Each register is two bytes, high byte first. Only the low bytes [4],
                            // [6] and [8] are used: address, baud index and parity index, applied
                            // directly as combo box indexes.
                            int Addr = temp[4];
                            int BaudRateIndex = temp[6];
                            int ParityIndex = temp[8];
                            // Invoke with an async lambda returns at the first await, so the 3 s
                            // delay before hiding lbtips runs later on the UI thread and does not
                            // block this drain loop.
                            this.Dispatcher.Invoke(async () => {
                                //更新页面UI
                                try
                                {
                                    numericUpDown1.Text = Addr.ToString();
                                    comboBox6.SelectedIndex = ParityIndex;
                                    comboBox7.SelectedIndex = BaudRateIndex;

                                    lbtips.Visibility = Visibility.Visible;
                                    lbtips.Content = "配置读取成功";
                                    await Task.Delay(3000);
                                    lbtips.Visibility = Visibility.Hidden;
                                }
                                catch { 

                                }
                                
                            });
                        }
                        else
                        {
                            // Any other frame received while waiting counts as a failed read.
                            this.Dispatcher.Invoke(async () => {
                                //更新页面UI
                                lbtips.Visibility = Visibility.Visible;
                                lbtips.Content = "配置读取失败";
                                await Task.Delay(3000);
                                lbtips.Visibility = Visibility.Hidden;
                            });

                        }
                        WaitFlag = "";

                    }
                    else if (WaitFlag == "读串口信息1")
                    {
                        //通信参数配置
                        if (temp[1] == 0x03 && temp[2] == 0x06)
                        {
                            // Stored for button4_Click, which shows them once it sees "读串口信息1成功".
                            xAddr = temp[4];
                            xBaudRateIndex = temp[6];
                            xParityIndex = temp[8];

                            // No branch matches this value, so frames that follow are only logged
                            // until the search sets WaitFlag again.
                            WaitFlag = "读串口信息1成功";
                        }
                    }
                    else if (WaitFlag == "设置串口信息"){
                        // Function code 16 in the reply means the write was accepted; any other
                        // code, including a Modbus exception reply, is shown as a failure.
                        if (temp[1] == 0x10)
                        {
                            Dispatcher.Invoke(async () => {

                                lbtips.Visibility = Visibility.Visible;
                                lbtips.Content = "配置设置成功";
                                await Task.Delay(3000);
                                lbtips.Visibility = Visibility.Hidden;

                            });

                        }
                        else
                        {
                            Dispatcher.Invoke(async () => {

                                lbtips.Visibility = Visibility.Visible;
                                lbtips.Content = "配置设置失败";
                                await Task.Delay(3000);
                                lbtips.Visibility = Visibility.Hidden;

                            });
                        }
                        WaitFlag = "";
                    }
                    else if (WaitFlag == "轮询查询") {
                        // Reply to the search poll: one register (2 data bytes). The answering
                        // device's real address is taken from byte 0 and used for the next
                        // request.
                        if (temp[1] == 0x03 && temp[2] == 0x02)
                        {
                            查询地址 = Convert.ToInt32(temp[0]);

                            WaitFlag = "轮询查询成功";
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Type 0, 1 or 2 adds a prefix; any other type gets only the timestamp. Line order in the
        /// log follows the order of calls.
        /// </summary>
        private void RefreshInfo(int type, String msg)
        {
            lock(lockobj){
                String str = "["+ DateTime.Now.ToString("HH:mm:ss.fff") + "]";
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
                str = str + msg + "\n";

                InfoStr += str;
            }
            
        }

        /// <summary>
        /// WaitFlag is set even when the port is closed. The command is logged before it is sent,
        /// whereas the button handlers log only when Send returns more than zero.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            WaitFlag = "连续读数据";
            if (Common.sp1 == null || Common.sp1.sp == null || Common.sp1.sp.IsOpen == false)
            {
                return;
            }
            que1.Enqueue(new QueMode() { type=1, msg = ThreadCmd });

            Common.sp1.Send(ThreadCmd, 2);
        }

        /// <summary>
        /// Any non-integer text, including an empty box, becomes "1"; that assignment raises
        /// TextChanged again, and the second parse succeeds.
        /// </summary>
        private void textBox1_TextChanged(object sender, TextChangedEventArgs e)
        {
            try {
                    Convert.ToInt32(textBox1.Text);
            }
            catch
            { 
                textBox1.Text = "1";
            }
        }

        /// <summary>
        /// Rescans the serial ports and preselects the first one, as the constructor does.
        /// </summary>
        private void button1_Click(object sender, MouseButtonEventArgs e)
        {
            //查找com
             comboBox1.Items.Clear();
            List<string> ls = SerialPort.GetPortNames().ToList();
            ls.Sort();
            foreach (string sName in ls)
            {
                comboBox1.Items.Add(sName);
            }

            if (comboBox1.Items.Count > 0)
            {
                comboBox1.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Assigned as Common.sp1.cb. Each call is treated as one whole frame. It only queues work,
        /// and parsing happens later in Quetimer_Elapsed.
        /// </summary>
        private void DataCallBack(byte[] data)
        {
            try
            {
                String s = Common.ByteToHex(data);
                que1.Enqueue(new QueMode() { type = 2, msg = s });
                que.Enqueue(data);
            }
            catch { }
        }

        /// <summary>
        /// Acts on the button caption; the caption changes to "关闭串口" only when Open succeeds.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            //打开串口
            if (button2.Content.ToString() == "打开串口")
            {
                // Common.sp1 is shared, so any earlier port is closed before it is replaced.
                if (Common.sp1 != null)
                {
                    Common.sp1.Close();
                }
                // Parity and stop bits are passed as combo box indexes, not as text.
                Common.sp1 = new SerialportHelper(comboBox1.Text, Convert.ToInt32(comboBox2.Text), comboBox3.SelectedIndex, comboBox4.SelectedIndex);
                bool res = Common.sp1.Open();
                if (res)
                {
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

        /// <summary>
        /// Sends the text from textBox4 as typed, or with a CRC added.
        /// </summary>
        private async void button6_Click(object sender, RoutedEventArgs e)
        {
            if (Common.sp1 == null)
                return;
            if (textBox4.Text.Trim() == "")
            {
                return;
            }
            String cmd = textBox4.Text.Trim();
            // Matches the read-values command by substring; the leading space means an address
            // must come first, e.g. "01 03 03 00 00 02". The reply is then parsed by the "读数据"
            // branch.
            if (cmd.Contains(" 03 03 00 00 02"))
            {
                WaitFlag = "读数据";
            }
            if (CRCcheck.IsChecked.Value) {
                cmd = Common.bucrc(cmd);
            }
            int res = Common.sp1.Send(cmd, 2);
            if (res > 0)
            {
                RefreshInfo(1, cmd);
            }
            // After 800 ms no reply is expected any longer, so a late frame is only logged.
            await Task.Delay(800);
            WaitFlag = "";
        }

        private void button5_Click(object sender, RoutedEventArgs e)
        {
            //查温湿度
            try
            {
                // A non-integer address stops the read before anything is sent.
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch { 
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            //01 03 03 00 01 05 7B(读取 1 字节 温度)
            //01 03 03 00 02(读取1字节温度，1字节湿度)
            //03 03 04 00 F4
            String cmd = ModbusAddr.ToString("X2") + " 03 03 00 00 02";
            // Example: address 1 gives "01 03 03 00 00 02", a read of 2 registers from 0x0300, and
            // bucrc then adds the CRC.
            cmd = Common.bucrc(cmd);
            // Set even when no port exists, in which case nothing is sent.
            WaitFlag = "读数据";
            if (Common.sp1 == null)
            {
                //不做任何操作
            }
            else
            {
                int res = Common.sp1.Send(cmd, 2);
                if (res > 0)
                {
                    RefreshInfo(1, cmd);
                }
            }
        }

        /// <summary>
        /// Starts or stops the 250 ms polling, and keeps the search button disabled while polling.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (checkBox1.IsChecked.Value)
            {
                // Disabled before validation, so after a bad address or a missing port the box
                // stays checked and button4 stays disabled until it is unchecked.
                button4.IsEnabled = false;
                //启动定时器，250毫秒查询一次
                try
                {
                    ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
                }
                catch 
                {
                    MessageBox.Show("左上串口设置请填写正确的modbus地址");
                    return;
                }
                if (Common.sp1 == null)
                {
                    //不做任何操作
                    return;
                }
                String cmd = ModbusAddr.ToString("X2") + " 03 03 00 00 02";
                // Built once, so later edits to textBox1 do not change the polled address until
                // the box is checked again.
                ThreadCmd = Common.bucrc(cmd);
                  
                if (ThreadTimer != null)
                {
                    ThreadTimer.Enabled = false;
                }

                // Turning the timer off and then on restarts the 250 ms interval.
                ThreadTimer.Enabled = true;

                
            }
            else
            {
                button4.IsEnabled = true;
                if (ThreadTimer != null)
                {
                    ThreadTimer.Enabled = false;
                }
                // Clearing bytewendu stops the tick from overwriting the value boxes; the last
                // readings stay on screen.
                bytewendu = null;
                try
                {
                    ThreadTimer.Enabled = false;
                }
                catch { }

                try
                {
                    ThreadTimer.Enabled = false;
                }
                catch { }

                try
                {
                    ThreadTimer.Enabled = false;
                }
                catch { }

                try
                {
                    ThreadTimer.Enabled = false;
                }
                catch { }
                try
                {
                    ThreadTimer.Enabled = false;
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends ThreadCmd every 250 ms and logs each send that returns more than zero, until
        /// StopFlag is true.
        /// </summary>
        private void 连续读_task()
        {
            while (true)
            {
                if (StopFlag)
                {
                    return;
                }
                System.Threading.Thread.Sleep(250);
                int res = Common.sp1.Send(ThreadCmd, 2);
                if (res > 0)
                {
                    que1.Enqueue(new QueMode() { type = 1, msg = ThreadCmd });
                }
            }
        }

        /// <summary>
        /// Address reported by the poll reply; -1 means none has been found yet.
        /// </summary>
        int 查询地址 = -1;
        /// <summary>
        /// Set by the stop click and checked after each probe, so a running search ends only after
        /// its current probe.
        /// </summary>
        bool StopSearch = false;

        /// <summary>
        /// For parity index i from 0 to 2 and every baud in comboBox2, reopens the port, waits 200
        /// ms and polls address 255. On a reply it reads the device's configuration registers from
        /// its real address and shows them. If no combination answers, it reports that no device
        /// was found.
        /// </summary>
        private async void button4_Click(object sender, RoutedEventArgs e)
        {
            // Reset so a reply from an earlier search is not reused.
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
                // A second click only sets the flag and the caption; the running loop returns at
                // its next check.
                return;
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < comboBox2.Items.Count; j++)
                {
                    if (Common.sp1 != null)
                    {
                        Common.sp1.Close();
                        // The underlying SerialPort is disposed as well as closed before the next
                        // combination is opened.
                        Common.sp1.sp.Dispose();
                    }
                    // comboBox2 items are read as ComboBoxItem, with the baud rate as text in
                    // Content.
                    Common.sp1 = new SerialportHelper(comboBox1.Text, Convert.ToInt32((comboBox2.Items[j] as ComboBoxItem).Content), i, comboBox4.SelectedIndex);
                    bool res = Common.sp1.Open();
                    if (res)
                    {
                        Common.sp1.cb = DataCallBack;
                        RefreshInfo(0, "串口打开成功：" + comboBox1.Text + "," + (comboBox2.Items[j] as ComboBoxItem).Content + "," + (comboBox3.Items[i] as ComboBoxItem).Content + ",1");

                        await Task.Delay(200);

                        // Runs once, with ADDR 255.
                        for (int ADDR = 255; ADDR <= 255; ADDR++)
                        {
                            //发轮询命令
                            //01 03 00 0c 00 01 05 bf

                            WaitFlag = "轮询查询";

                            // Reads one register at 0x000C; the reply is handled by the "轮询查询"
                            // branch.
                            String cmd = ADDR.ToString("X2") + " 03 00 0C 00 01";
                            cmd = Common.bucrc(cmd);

                            int res1 = Common.sp1.Send(cmd, 2);
                            if (res1 > 0)
                            {
                                RefreshInfo(1, cmd);
                            }

                            //异步执行
                            await Task.Run(async () =>
                            {
                                // Checks every 20 ms, at most 20 times, so it waits about 400 ms;
                                // WaitFlag is changed by the frame timer's thread.
                                int count1 = 20;
                                while (WaitFlag != "轮询查询成功" && count1 > 0)
                                {
                                    await Task.Delay(20);
                                    count1--;
                                }
                            });

                            //首次执行成功
                            if (WaitFlag == "轮询查询成功")
                            {
                                // Uses the address from the poll reply and reads 3 registers from
                                // 0x000C: address, baud index, parity index.
                                cmd = 查询地址.ToString("X2") + " 03 00 0C 00 03";//目标地址
                                cmd = Common.bucrc(cmd);
                                WaitFlag = "读串口信息1";

                                int res2 = Common.sp1.Send(cmd, 2);
                                if (res2 > 0)
                                {
                                    RefreshInfo(1, cmd);
                                }

                                //异步执行
                                await Task.Run(async () =>
                                {
                                    int count = 20;
                                    while (WaitFlag != "读串口信息1成功" && count > 0)
                                    {
                                        await Task.Delay(20);
                                        count--;
                                    }
                                });

                                if (WaitFlag == "读串口信息1成功")
                                {
                                    tipsBorder1.Visibility = Visibility.Visible;
                                    // The device's baud and parity indexes are used directly as
                                    // indexes into comboBox2 and comboBox3.
                                    textBlock1.Text = "设备查询成功\n\n设备地址：" + xAddr.ToString() + " (十进制)\n波特率：" + (comboBox2.Items[xBaudRateIndex] as ComboBoxItem).Content + "\n奇偶校验：" + (comboBox3.Items[xParityIndex] as ComboBoxItem).Content;
                                    button4.Content = "查找设备";
                                    return;
                                }

                            }
                            //检查是否按下停止按钮
                            if (StopSearch)
                            {
                                // Returns without changing the caption, which the stop click has
                                // already set.
                                return;
                            }
                        }
                    }
                    else
                    {
                        RefreshInfo(0, "串口打开失败");
                    }
                }
            }
            // Reached after 3 × (number of bauds) probes with no answer; the port stays open at
            // the last combination tried.
            tipsBorder1.Visibility = Visibility.Visible;
            textBlock1.Text = "该总线上未查询到有设备!\r\n建议您：\r\n1、检查COM口是否正确\r\n2、更换USB转485模块检查通信接线\r\n3、RS485总线上只有一个设备连接\r\n请检查以上几点后再试";
            StopSearch = true;
            button4.Content = "查找设备";
        }

        /// <summary>
        /// Filled by the "读串口信息1" branch and shown by button4_Click; the -1 values mean nothing has
        /// been read yet.
        /// </summary>
        int xAddr = 0, xBaudRateIndex = -1, xParityIndex = -1;

        /// <summary>
        /// Writes a new address, baud index and parity index to the device that answers at the
        /// current address ModbusAddr.
        /// </summary>
        private  void button3_Click(object sender, RoutedEventArgs e)
        {
            //通信参数配置
            try
            {
                int nAddr = Convert.ToInt32(numericUpDown1.Text.Trim());
                // 1 to 247 is the Modbus range for individual slave addresses.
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
            if (Common.sp1 == null)
            {
                //不做任何操作
            }
            else
            {
                //01 10 00 0C 00 03 06 000100 000A 00FE 8C7F
                //01 10(功能码) 00 0C(起始寄存器) 00 03(寄存器数量) 06(数据字节数)地址 波特率 校验位
                String cmd = ModbusAddr.ToString("X2") + " 10 00 0C 00 03 06 ";

                // Each value is one 16-bit register: high byte 00, low byte the value. Example:
                // address 5, baud index 1, parity 0 give "01 10 00 0C 00 03 06 00 05 00 01 00 00"
                // before the CRC.
                String paddr = "00 " + Convert.ToInt32(numericUpDown1.Text.Trim()).ToString("X2");
                //38400 ->   9600  19200  38400  57600  115200 
                //0 ->  1  2  3  4  5
                String pBaudRateIndex = "00 " + comboBox7.SelectedIndex.ToString("X2");
                //校验位    None                    奇                偶
                //0            1                           2                  3
                String pParityIndex = "00 " + comboBox6.SelectedIndex.ToString("X2");
                // The three registers follow the byte count 06, in the order address, baud,
                // parity.
                cmd += paddr + " " + pBaudRateIndex + " " + pParityIndex;

                cmd = Common.bucrc(cmd);
                // The "设置串口信息" branch reports the result in lbtips.
                WaitFlag = "设置串口信息";
                int res = Common.sp1.Send(cmd, 2);
                if (res > 0)
                {
                    RefreshInfo(1, cmd);
                }
            }
        }

        /// <summary>
        /// Puts the tooltip border at the icon's lower-right corner, as a margin relative to
        /// TandHGrid.
        /// </summary>
        private void imagetips1_MouseEnter(object sender, MouseEventArgs e)
        {
            var relativeposition = GetRelativePosition(imagetips1, TandHGrid);

            tipsBorder.Visibility = Visibility.Visible;
            textBlock.Text = tipstr1;
            tipsBorder.Margin = new Thickness(relativeposition.X + imagetips1.Width, relativeposition.Y + imagetips1.Height, 0, 0);


        }

        /// <summary>
        /// TransformToAncestor throws InvalidOperationException when ancestor does not contain
        /// element; the message is then shown and the origin is returned.
        /// </summary>
        private Point GetRelativePosition(UIElement element, UIElement ancestor)
        {
            try
            {
                var transform = element.TransformToAncestor(ancestor);
                return transform.Transform(new Point(0, 0));
            }
            catch (InvalidOperationException ex)
            {
                // 错误处理
                MessageBox.Show("获取位置失败：" + ex.Message);
                return new Point(0, 0);
            }
        }

        private void imagetips1_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Hidden;
        }

        private void imagetips2_MouseEnter(object sender, MouseEventArgs e)
        {
            var relativeposition = GetRelativePosition(imagetips2, TandHGrid);

            tipsBorder.Visibility = Visibility.Visible;
            textBlock.Text = tipstr2;
            tipsBorder.Margin = new Thickness(relativeposition.X + imagetips2.Width, relativeposition.Y + imagetips2.Height, 0, 0);
        }

        private void imagetips2_MouseLeave(object sender, MouseEventArgs e)
        {
            tipsBorder.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Hides the search result panel that button4_Click shows.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //设备查询提示界面关闭
            tipsBorder1.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Reads the three configuration registers from 0x000C; the "读串口信息" branch fills
        /// numericUpDown1 and the combo boxes from the reply.
        /// </summary>
        private void 读取参数Click(object sender, MouseButtonEventArgs e)
        {
            //读串口配置信息
            try
            {
                ModbusAddr = Convert.ToInt32(textBox1.Text.Trim());
            }
            catch
            {
                MessageBox.Show("左上串口设置请填写正确的modbus地址");
                return;
            }
            if (Common.sp1 == null)
            {
                //不做任何操作
            }
            else
            {
                String cmd = ModbusAddr.ToString("X2") + " 03 00 0C 00 03";//目标地址、功能码、起始位置0x00 0C、寄存器数量0x00 03

                cmd = Common.bucrc(cmd);
                WaitFlag = "读串口信息";
                int res = Common.sp1.Send(cmd, 2);
                if (res > 0)
                {
                    RefreshInfo(1, cmd);
                }
            }
        }
    }

}
