// Stand-in for the web site's upload handler that LorreRia posts its blocks to: it writes each block into ROOT plus
// the request's path. Usage: UploadServer --root DIR --prefix http://127.0.0.1:PORT/ [--user U --password P] [--cookie VALUE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

var options = Enumerable.Range(0, args.Length / 2).ToDictionary(i => args[2 * i], i => args[2 * i + 1]);
var root = options["--root"];
var cookie = options.GetValueOrDefault("--cookie");
var credentials = options.ContainsKey("--user")
    ? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(options["--user"] + ":" + options["--password"]))
    : null;
var listener = new HttpListener();
listener.Prefixes.Add(options["--prefix"]);
listener.Start();
Console.WriteLine("Listening on {0}, writing to {1}", options["--prefix"], Path.GetFullPath(root));
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    if (credentials != null && request.Headers["Authorization"] != credentials)
    {
        response.StatusCode = 401;
        response.AddHeader("WWW-Authenticate", "Basic realm=\"upload\"");
    }
    else if (cookie != null && request.Cookies["Security"]?.Value != cookie)
    {
        response.StatusCode = 403;
    }
    else
    {
        var fields = ReadFields(request);
        var path = Path.Combine(root, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
        var position = fields.ContainsKey("BlockPos") ? long.Parse(fields["BlockPos"]) : 0;
        var data = Encoding.Latin1.GetBytes(fields["File"]);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var file = new FileStream(path, fields["Rewrite"] == "Always" ? FileMode.Create : FileMode.Open))
        {
            file.Position = position;
            file.Write(data);
        }
        Console.WriteLine("{0} at {1}: {2} bytes", path, position, data.Length);
        response.ContentType = "text/xml";
        response.OutputStream.Write(Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Result>OK</Result>"));
    }
    response.Close();
}

// The multipart/form-data body's fields, as Latin-1 text (one char a byte). A line ends in "\r\n" or "\n".
static Dictionary<string, string> ReadFields(HttpListenerRequest request)
{
    var body = new MemoryStream();
    request.InputStream.CopyTo(body);
    var boundary = request.ContentType.Split("boundary=")[1];
    return Encoding.Latin1.GetString(body.ToArray()).Split("--" + boundary)
        .Select(part => Regex.Match(part, "^\r?\n(?<headers>.*?)\r?\n\r?\n(?<content>.*?)\r?\n\\z", RegexOptions.Singleline))
        .Where(m => m.Success)
        .ToDictionary(m => Regex.Match(m.Groups["headers"].Value, "name=\"([^\"]*)\"").Groups[1].Value, m => m.Groups["content"].Value);
}
