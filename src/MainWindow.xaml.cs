/*
 * Hosts the application shell: custom title-bar images close, minimize and toggle the window to
 * the work area, and pressing the grid drags the window. The navigation images swap one lazily
 * created, cached page into MainGrid. On load, the window reads SearchConfig.txt into Common.json,
 * shows the first page, then asks the update server in the background whether a newer package
 * exists. If one does, it keeps the response and shows UpdateTips, and the update button hands
 * that response to Update.exe. Closing disposes the web views of any created Page4 to Page6, then
 * exits the process.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using 卡轨式温湿度上位机;

namespace TalleRel
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// While true, the constructor hides Item2 to Item4 and replaces the title text. It is read
        /// only in the constructor here.
        /// </summary>
        private bool IsMiddle = true;

        public MainWindow()
        {
            InitializeComponent();

            if (IsMiddle)
            {
                Item2.Visibility = Visibility.Collapsed;
                Item3.Visibility = Visibility.Collapsed;
                Item4.Visibility = Visibility.Collapsed;
                Title.Content = "配置软件";
            }
        }

        #region 鼠标事件
        /// <summary>
        /// The sender is cast to Image, so this hover pair only works when wired to Image elements;
        /// any other sender throws InvalidCastException.
        /// </summary>
        private void item1_MouseEnter(object sender, MouseEventArgs e)
        {
            Image s = (Image) sender;
            s.Stretch=Stretch.Fill;
        }
        private void item1_MouseLeave(object sender, MouseEventArgs e)
        {
            Image s = (Image)sender;
            s.Stretch = Stretch.Uniform;
        }
        private void closeImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the release handled stops it from bubbling to handlers on ancestor elements.
            this.Close();
            e.Handled = true;
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Ends the whole process with exit code 0, so other windows or foreground threads
                // cannot keep it running after the main window closes.
                Environment.Exit(0);
            }
            catch(Exception) { }
        }
        private void minImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.WindowState=WindowState.Minimized;
            e.Handled = true;
        }
        //最大化
        bool _isMaximized = false;
        /// <summary>
        /// Bounds saved before the custom maximize so the next toggle can restore them.
        /// </summary>
        private double _originalLeft,_originalTop,_originalWidth,_originalHeight;
        /// <summary>
        /// Toggles by setting position and size directly rather than WindowState, using the work
        /// area, which excludes the taskbar. For example, an 800x600 window at (100,100) grows to
        /// the work area, and the next click returns it to 800x600 at (100,100).
        /// </summary>
        private void maxImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isMaximized)
            {
                var workingArea=SystemParameters.WorkArea;
                _originalLeft = this.Left;
                _originalTop = this.Top;
                _originalWidth = this.Width;
                _originalHeight = this.Height;

                this.Left = workingArea.Left;
                this.Top = workingArea.Top;
                this.Width = workingArea.Width;
                this.Height = workingArea.Height;

                _isMaximized = true;
            }
            else
            {
                this.Left = _originalLeft;
                this.Top = _originalTop;
                this.Width = _originalWidth;
                this.Height = _originalHeight;

                _isMaximized = false;
            }
            e.Handled = true;
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //窗口拖动
            this.DragMove();
        }

        /// <summary>
        /// Marking the press handled keeps it from bubbling to ancestor handlers such as a DragMove
        /// handler.
        /// </summary>
        private void close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        private void item1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Chooses the page by the sender's Name, clears MainGrid, and adds the cached page,
        /// creating it on first use so each page keeps its state across switches. A name that
        /// matches none of the six branches leaves MainGrid empty. Only Page1 receives this window.
        /// </summary>
        private void item1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Image s=(Image)sender;
            MainGrid.Children.Clear();
            if (s.Name == "item1")
            {
                
                if (_page1==null)
                {
                    _page1 = new SubScene.Page1(this);
                }
                MainGrid.Children.Add(_page1);
            }
            else if(s.Name == "item2")
            {
               
                if (_page2==null)
                {
                    _page2 = new SubScene.Page2();
                }
                MainGrid.Children.Add(_page2);
            }
            else if (s.Name == "item3")
            {
               
                if (_page3==null)
                {
                    _page3 = new SubScene.Page3();
                }
                MainGrid.Children.Add(_page3);
            }
            else if (s.Name == "item4")
            {
                
                if (_page4==null)
                {
                    _page4 = new SubScene.Page4();
                }
                MainGrid.Children.Add(_page4);
            }
            else if (s.Name == "item5")
            {
             
                if (_page5==null)
                {
                    _page5 = new SubScene.Page5();
                }
                MainGrid.Children.Add(_page5);
            }
            else if (s.Name == "item6")
            {

                if (_page6 == null)
                {
                    _page6 = new SubScene.Page6();
                }
                MainGrid.Children.Add(_page6);
            }
            
           
            e.Handled = true;
        }

        /// <summary>
        /// Null until the page is first shown, then reused on every later visit.
        /// </summary>
        private SubScene.Page1 _page1;

        private SubScene.Page2 _page2;

        private SubScene.Page3 _page3;

        private SubScene.Page4 _page4;

        private SubScene.Page5 _page5;

        private SubScene.Page6 _page6;

        public SubScene2.TandH _page21;

        public SubScene2.Temperature _page22;

        public SubScene2.Switch _page23;

        public SubScene2.AIAO _page24;

        private string basepath = AppDomain.CurrentDomain.BaseDirectory;
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            #region 搜索配置
            // A missing file skips configuration. The file is decoded as GB2312.
            if (File.Exists(basepath + "SearchConfig.txt"))
            {
                StreamReader sr = new StreamReader(basepath + "SearchConfig.txt", Encoding.GetEncoding("GB2312"));
                string str = sr.ReadToEnd();
                sr.Close();
                try
                {
                    // Parsed as an untyped dynamic object. If the JSON is invalid, the error is
                    // swallowed and Common.json keeps its previous value.
                    Common.json = Newtonsoft.Json.JsonConvert.DeserializeObject(str);
                }
                catch
                {
                }
            }
            #endregion

            if (_page1 == null)
            {
                _page1 = new SubScene.Page1(this);
            }
            MainGrid.Children.Add(_page1);

            // Awaited last so the first page is already visible while the check runs on a worker
            // thread.
            await IsUpdate();
        }

        private async Task IsUpdate()
        {
            // Read on the UI thread before Task.Run because the label belongs to the UI. Dropping
            // the first character turns, for example, "v1.2" into "1.2", which gives the requested
            // name "TalleRel_1.2.zip".
            string sVersion = versionLB.Content.ToString().Substring(1);
            await Task.Run(() =>
            {
                try
                {
                    string sFileName = "TalleRel_" + sVersion + ".zip";
                    WebClient wc = new WebClient();
                    // Any network failure, parse failure or missing "status" key is swallowed, so
                    // startup continues without an update prompt.
                    string str = wc.DownloadString(Properties.Settings.Default.UpdateServer + "/Home/Update?sVersion=" + sFileName);
                    dynamic json = JsonConvert.DeserializeObject(str);
                    if (json != null && json["status"].ToString() != "" && json["status"].ToString() == "True")
                    {
                        UpdateJson = json;
                        // UpdateTips belongs to the UI thread, so it is changed through the
                        // Dispatcher from the worker thread.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            UpdateTips.Visibility = Visibility.Visible;
                        }));
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Set only when the server's status is "True"; button_Click reads fileName and filePath
        /// from it.
        /// </summary>
        private dynamic UpdateJson = null;

        #endregion

        #region 最大化
        /// <summary>
        /// Re-applies stretch alignment on every resize so the content grid fills the window after
        /// the custom maximize toggle.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.MainGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.MainGrid.VerticalAlignment = VerticalAlignment.Stretch;
        }
        #endregion

        /// <summary>
        /// Hides the prompt without updating; UpdateJson is kept.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            UpdateTips.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Launches Update.exe from the application folder with the server-supplied file name and
        /// path as two quoted arguments, then closes, which ends the process through Window_Closed.
        /// If UpdateJson is null or lacks a key, the exception is swallowed and nothing happens.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string _UpdateExe = AppDomain.CurrentDomain.BaseDirectory + "Update.exe";

                string fileName = UpdateJson["fileName"].ToString();
                string filePath = UpdateJson["filePath"].ToString();
                // Embedded quotes are removed so each value stays within its own quoted argument.
                fileName = fileName.Replace("\"", "");
                filePath = filePath.Replace("\"", "");
                System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo();
                processStartInfo.FileName = _UpdateExe;
                processStartInfo.Arguments = $"\"{fileName}\" \"{filePath}\"";
                processStartInfo.UseShellExecute = false; // 不使用操作系统的 shell 启动进程
                processStartInfo.CreateNoWindow = true; // 不显示窗口

                System.Diagnostics.Process.Start(processStartInfo);
                this.Close();
            }
            catch { }
        }

        /// <summary>
        /// Runs before Window_Closed calls Environment.Exit. It disposes only the web views of
        /// pages that were created, and ignores errors so closing still proceeds.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if(_page4 != null)
                {
                    _page4.webview.Dispose();
                }
                if (_page5 != null)
                {
                    _page5.webview.Dispose();
                }
                if (_page6 != null)
                {
                    _page6.webview.Dispose();
                }
            }
            catch { }
        }
    }
}
