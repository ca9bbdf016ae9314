// 更新服务器的替身（stand-in）：MainWindow.IsUpdate 在启动时询问的那台服务器无法取得，
// 这个小程序在本机代替它。用法：dotnet run --project stubs/UpdateServer [地址] [安装包目录]
// 地址默认 http://127.0.0.1:2345/，目录默认 ./packages，其中放 TalleRel_版本号.zip。
// GET /Home/Update?sVersion=TalleRel_X.zip：目录里最新的包比 X 新时答
// {"status":"True","fileName":"TalleRel_Y.zip","filePath":"<本服务器上的地址>"}，否则 {"status":"False"}；
// GET /files/<文件名> 发送该包。
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:2345/";
if (!prefix.EndsWith("/")) prefix += "/";
string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "packages");

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"UpdateServer: {prefix} , packages in {folder}");

while (true)
{
    var context = listener.GetContext();
    try
    {
        Handle(context);
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex.Message);
        context.Response.StatusCode = 500;
    }
    context.Response.Close();
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    string path = request.Url.AbsolutePath;
    if (path.Equals("/Home/Update", StringComparison.OrdinalIgnoreCase))
    {
        Version current = VersionOf(request.QueryString["sVersion"]);
        if (current == null)
        {
            response.StatusCode = 400;
            return;
        }
        var newest = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "TalleRel_*.zip")
                .Select(Path.GetFileName)
                .Select(name => (name, version: VersionOf(name)))
                .Where(p => p.version != null)
                .OrderByDescending(p => p.version)
                .FirstOrDefault()
            : default;
        object answer = newest.version != null && newest.version > current
            ? new { status = "True", fileName = newest.name, filePath = $"{request.Url.GetLeftPart(UriPartial.Authority)}/files/{Uri.EscapeDataString(newest.name)}" }
            : new { status = "False" };
        byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
        response.ContentType = "application/json; charset=utf-8";
        response.OutputStream.Write(body, 0, body.Length);
    }
    else if (path.StartsWith("/files/", StringComparison.OrdinalIgnoreCase))
    {
        string file = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring("/files/".Length))));
        if (!File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }
        response.ContentType = "application/zip";
        using var stream = File.OpenRead(file);
        response.ContentLength64 = stream.Length;
        stream.CopyTo(response.OutputStream);
    }
    else
    {
        response.StatusCode = 404;
    }
}

// "TalleRel_1.0.0.1.zip" -> 1.0.0.1
static Version VersionOf(string fileName)
{
    if (fileName == null || !fileName.StartsWith("TalleRel_") || !fileName.EndsWith(".zip")) return null;
    return Version.TryParse(fileName.Substring(9, fileName.Length - 13), out var v) ? v : null;
}
