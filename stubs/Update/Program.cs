// Update.exe 的替身（stand-in）：MainWindow 点“更新”时以 "fileName" "filePath" 启动它。
// 它把 filePath 下载到自己所在的目录（程序目录）存为 fileName，解压覆盖旧文件，删除压缩包，
// 目录里有 通用配置软件.exe 时再启动它。
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

if (args.Length < 2)
{
    Console.WriteLine("用法: Update <fileName> <filePath>");
    return 1;
}
string folder = AppContext.BaseDirectory;
string zip = Path.Combine(folder, Path.GetFileName(args[0]));

// 等配置软件退出，以便覆盖它的文件
foreach (var process in Process.GetProcessesByName("通用配置软件"))
    process.WaitForExit(10000);

using (var http = new HttpClient())
using (var source = http.GetStreamAsync(args[1]).GetAwaiter().GetResult())
using (var target = File.Create(zip))
{
    source.CopyTo(target);
}
ZipFile.ExtractToDirectory(zip, folder, true);
File.Delete(zip);

string exe = Path.Combine(folder, "通用配置软件.exe");
if (File.Exists(exe))
    Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = folder, UseShellExecute = true });
return 0;
