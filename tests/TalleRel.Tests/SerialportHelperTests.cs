/*
 * Integration tests that drive SerialportHelper over a pseudo-terminal pair instead of a serial
 * device, so socat must be on the PATH. 用Pty对 owns the pair for one test: it starts socat and
 * opens the module end. It then gives the test the host path and the module stream, and tears
 * everything down however the test ends. 读满 reads on a worker task so that a frame which never
 * arrives fails after the timeout instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using 卡轨式温湿度上位机;

namespace TalleRel.Tests
{
    /// <summary>
    /// 用 socat 建一对 pty：一端给 SerialportHelper（上位机），另一端由测试扮演模块
    /// </summary>
    public class SerialportHelperTests
    {
        /// <summary>
        /// A single limit used for waiting on socat's link files, on a full frame at the module
        /// end, and on the reply at the host end.
        /// </summary>
        static readonly TimeSpan 超时 = TimeSpan.FromSeconds(5);

        static void 用Pty对(Action<string, FileStream> 测试)
        {
            string dir = Directory.CreateTempSubdirectory("tallerel").FullName;
            string 上位机端 = Path.Combine(dir, "host"), 模块端 = Path.Combine(dir, "module");
            var socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={上位机端} pty,raw,echo=0,link={模块端}") { UseShellExecute = false });
            try
            {
                var sw = Stopwatch.StartNew();
                // socat creates the links asynchronously, so this polls every 20 ms. If 5 s pass
                // without them, the loop falls through and opening the missing file throws.
                while (!(File.Exists(上位机端) && File.Exists(模块端)) && sw.Elapsed < 超时)
                    Thread.Sleep(20);
                // A buffer size of 1 turns off FileStream buffering, so each write from the module
                // side reaches the pty at once.
                using var 模块 = new FileStream(模块端, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                测试(上位机端, 模块);
            }
            finally
            {
                // This runs even when the test throws, so neither the socat process nor the temp
                // directory outlives the test.
                socat.Kill();
                socat.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        static byte[] 读满(FileStream 模块, int 长度)
        {
            var 任务 = Task.Run(() =>
            {
                var buf = new byte[长度];
                int n = 0;
                while (n < 长度)
                {
                    // Read can return fewer bytes than asked for. The loop collects bytes until it
                    // has 长度 of them or the stream ends, and a short result is returned trimmed so
                    // the equality assertion shows what actually arrived.
                    int r = 模块.Read(buf, n, 长度 - n);
                    if (r <= 0) break;
                    n += r;
                }
                return buf[..n];
            });
            // On timeout the worker may still be blocked in Read, but the assertion fails the test
            // anyway.
            Assert.True(任务.Wait(超时), "模块端没有收到完整的帧");
            return 任务.Result;
        }

        [Fact]
        public void 按页面的索引打开串口_发帧_收回复()
        {
            用Pty对((port, 模块) =>
            {
                // The last two arguments are the page's selection indices: parity index 2 is
                // expected to give Even and stop-bit index 2 to give Two.
                var helper = new SerialportHelper(port, 9600, 2, 2);
                Assert.Equal(Parity.Even, helper.sp.Parity);
                Assert.Equal(StopBits.Two, helper.sp.StopBits);

                var 收到 = new List<byte>();
                // cb may run on another thread, so the list is locked both here and wherever the
                // test reads it.
                helper.cb = data => { lock (收到) 收到.AddRange(data); };
                Assert.True(helper.Open());
                try
                {
                    // This reads 3 registers from 0x0C. bucrc appends two CRC bytes, giving 8
                    // bytes on the wire, which is why 读满 waits for 8.
                    string 命令 = Common.bucrc("01 03 00 0C 00 03");
                    Assert.Equal(1, helper.Send(命令, 2));
                    Assert.Equal(Common.HextoByte(命令), 读满(模块, 8));

                    // The reply is a byte count of 6, three 16-bit registers, then the CRC: 11
                    // bytes in all.
                    byte[] 回复 = Common.HextoByte(Common.bucrc("01 03 06 00 01 00 00 00 02"));
                    模块.Write(回复, 0, 回复.Length);
                    模块.Flush();
                    var sw = Stopwatch.StartNew();
                    // The reply may be split over several callbacks, so this polls until all of it
                    // has accumulated or the timeout passes.
                    while (sw.Elapsed < 超时)
                    {
                        lock (收到) if (收到.Count >= 回复.Length) break;
                        Thread.Sleep(10);
                    }
                    lock (收到) Assert.Equal(回复, 收到.ToArray());
                }
                finally
                {
                    helper.Close();
                }
            });
        }

        [Fact]
        public void 未打开时发送返回负一_不存在的串口打开失败()
        {
            string 不存在 = Path.Combine(Path.GetTempPath(), "tallerel-no-such-port");
            // Both indices are 0 and the path does not exist. Send before Open gives -1, and Open
            // is expected to return false rather than throw.
            var helper = new SerialportHelper(不存在, 9600, 0, 0);
            Assert.Equal(-1, helper.Send("01 03 00 00 00 01", 2));
            Assert.False(helper.Open());
        }
    }
}
