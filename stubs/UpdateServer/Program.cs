// Stand-in for the maker's update server, which cannot be had here. It serves a folder over HTTP on 127.0.0.1 and
// answers what the program asks, built from the files in that folder:
//  updater.php (GET, HEAD)  the update check's JSON (AutoUpdateClass: JSON, FileObj, VdsInfo): "files" by index with
//                           name, last change and size of each definition file (*_*.xml), "types" with the count of
//                           files per product line (the name up to the first '_'), "vdsInfo" of the program installer
//                           (*.exe) and its version, when the folder holds one;
//  xml/<name>               a definition file;
//  xml/check.csv.php        one line name;size;yyyy-M-d;H:m:s per definition file (XmlFiles.getWebList);
//  <installer name>         the installer.
// Anything else is 404. Start: UpdateServer FOLDER [PORT] (default 8080); the program takes the address from the
// setting UPDATE_SERVER=http://127.0.0.1:PORT/.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UpdateServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: UpdateServer FOLDER [PORT]");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Update server for {0} on 127.0.0.1:{1} (UPDATE_SERVER=http://127.0.0.1:{1}/)", folder, port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, folder);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerContext context, string folder)
        {
            HttpListenerRequest request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            bool head = request.HttpMethod == "HEAD" && path == "/updater.php";
            string[] definitions = Directory.GetFiles(folder, "*_*.xml").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            string installer = Directory.GetFiles(folder, "*.exe").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            byte[] body = null;
            if (request.HttpMethod != "GET" && !head)
                body = null;
            else if (path == "/updater.php")
                body = Encoding.UTF8.GetBytes(UpdateInfo(definitions, installer));
            else if (path == "/xml/check.csv.php")
                body = Encoding.UTF8.GetBytes(string.Concat(definitions.Select(f => new FileInfo(f)).Select(f =>
                    f.Name + ";" + f.Length + ";" + f.LastWriteTime.ToString("yyyy-M-d;H:m:s", CultureInfo.InvariantCulture) + "\n")));
            else if (path.StartsWith("/xml/"))
                body = Read(definitions, path.Substring(5));
            else if (installer != null)
                body = Read(new[] { installer }, path.Substring(1));

            Console.WriteLine("{0} {1} {2}", request.HttpMethod, path, body == null ? 404 : 200);
            if (body == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentLength64 = body.Length;
            if (!head)
                context.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>The file of files named name, null when none is.</summary>
        static byte[] Read(string[] files, string name)
        {
            string file = files.FirstOrDefault(f => Path.GetFileName(f) == name);
            return file == null ? null : File.ReadAllBytes(file);
        }

        static string UpdateInfo(string[] definitions, string installer)
        {
            var files = new Dictionary<string, object>();
            var types = new Dictionary<string, long>();
            for (int i = 0; i < definitions.Length; i++)
            {
                FileInfo f = new FileInfo(definitions[i]);
                files.Add(i.ToString(), new { fileName = f.Name, lastMod = new DateTimeOffset(f.LastWriteTime), fileSizeBytes = f.Length });
                string line = f.Name.Substring(0, f.Name.IndexOf('_'));
                types[line] = types.TryGetValue(line, out long n) ? n + 1 : 1;
            }
            object vdsInfo = new { fileName = "", fileSizeBytes = 0L, version = "0.0" };
            if (installer != null)
            {
                FileInfo f = new FileInfo(installer);
                vdsInfo = new { fileName = f.Name, lastMod = new DateTimeOffset(f.LastWriteTime), fileSizeBytes = f.Length, version = Version(installer) };
            }
            return JsonSerializer.Serialize(new { errorArray = new object[0], files, types, vdsInfo });
        }

        /// <summary>The installer's file version, else the version in its name (e.g. ALVOTOR_1.2.0.0.exe), else 0.0.</summary>
        static string Version(string installer)
        {
            string version = FileVersionInfo.GetVersionInfo(installer).FileVersion;
            if (!string.IsNullOrEmpty(version))
                return version;
            Match m = Regex.Match(Path.GetFileNameWithoutExtension(installer), @"\d+(\.\d+){1,3}$");
            return m.Success ? m.Value : "0.0";
        }
    }
}
