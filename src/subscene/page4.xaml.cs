/*
 * Shows a fixed web page in a WebView2 control and opens hyperlinks through the system shell.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using 卡轨式温湿度上位机;

namespace TalleRel.SubScene
{
    /// <summary>
    /// 页面4.xaml 的交互逻辑
    /// </summary>
    public partial class Page4 : UserControl
    {
        public Page4()
        {
            InitializeComponent();
            InitializeWebView();
        }

        /// <summary>
        /// The constructor starts this without awaiting it. CoreWebView2 exists only after
        /// EnsureCoreWebView2Async completes, so Navigate must come last.
        /// </summary>
        private async void InitializeWebView()
        {
            this.Cursor = Cursors.None;
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync();
            await webview.EnsureCoreWebView2Async(env);
            webview.CoreWebView2.Navigate("http://www.vendor.example/col.jsp?id=106");
        }

        /// <summary>
        /// Opens the link with the shell's default handler and marks the event handled, so WPF does
        /// not navigate itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
