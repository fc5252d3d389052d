// Stand-in for the game's update server (gameportal.example), so that DaldaRen can be tried against something.
// It serves one game folder over HTTP as the launcher reads the protocol:
//   /update       VERSION;LIST_URL;GAME_URL;FORCE
//   /list         PATH;MD5;SIZE_KB for every file of the folder, computed afresh, lines joined by \n
//   /game/PATH    the file as it is, or PATH.zip made on the fly for a path holding .exe or .dll
// Usage: GamePortal <game folder> <version> [force 0|1] [port]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GamePortal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: GamePortal <game folder> <version> [force 0|1] [port]");
                return 1;
            }

            string folder = Path.GetFullPath(args[0]);
            int version = Convert.ToInt32(args[1]);
            string force = args.Length > 2 ? args[2] : "0";
            int port = args.Length > 3 ? Convert.ToInt32(args[3]) : 8080;
            string address = String.Format("http://localhost:{0}/", port);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Console.WriteLine("Serving '{0}' as version {1} at {2}update", folder, version, address);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                Console.WriteLine("GET {0}", path);

                byte[] body = null;
                if (path == "/update")
                {
                    body = Encoding.UTF8.GetBytes(String.Format("{0};{1}list;{1}game/;{2}", version, address, force));
                }
                else if (path == "/list")
                {
                    body = Encoding.UTF8.GetBytes(fileList(folder));
                }
                else if (path.StartsWith("/game/"))
                {
                    body = gameFile(folder, path.Substring("/game/".Length));
                }

                respond(context.Response, body);
            }
        }

        private static string fileList(string folder)
        {
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal);
            return String.Join("\n", files.Select(file =>
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    string relative = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '\\');
                    string md5 = Convert.ToHexString(MD5.HashData(fs)).ToLower();
                    return String.Format("{0};{1};{2}", relative, md5, fs.Length / 1024);
                }
            }));
        }

        private static byte[] gameFile(string folder, string path)
        {
            path = path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
            string file = Path.Combine(folder, path);
            if (File.Exists(file))
            {
                return File.ReadAllBytes(file);
            }

            string unzipped = file.Substring(0, Math.Max(0, file.Length - ".zip".Length));
            if (!file.EndsWith(".zip") || !Regex.IsMatch(path, @"\.exe|\.dll") || !File.Exists(unzipped))
            {
                return null;
            }

            using (MemoryStream zip = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    archive.CreateEntryFromFile(unzipped, Path.GetFileName(unzipped));
                }
                return zip.ToArray();
            }
        }

        private static void respond(HttpListenerResponse response, byte[] body)
        {
            if (body == null)
            {
                response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes("Not found");
            }

            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
