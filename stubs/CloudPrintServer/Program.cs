// Stands in for the cloud print server: an HttpListener program serving the data folder given
// on the command line (accounts, printers, print-job folders, update downloads), re-read on every request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

class Program
{
    static string dataDir;

    static void Main(string[] args)
    {
        dataDir = Path.GetFullPath(args[0]);
        string prefix = "http://127.0.0.1:" + args[1] + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("Listening on " + prefix);
        Console.Out.Flush();
        while (true)
        {
            var context = listener.GetContext();
            try { Handle(context.Request, context.Response); }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                try { Send(context.Response, 500, e.Message); } catch (Exception) { }
            }
            context.Response.Close();
        }
    }

    static void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        string[] path = request.RawUrl.Split('?')[0].TrimStart('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        bool get = request.HttpMethod == "GET";
        if (path.Any(s => s == ".." || s.Contains("/") || s.Contains("\\")))
            Send(response, 400, "Bad path");
        else if (get && path[0] == "downloads")
            SendFile(response, Path.Combine(dataDir, string.Join("/", path)));
        else if (Authenticate(request) is not string user)
        {
            response.AddHeader("WWW-Authenticate", "Basic realm=\"CloudPrintServer\"");
            Send(response, 401, "Unauthorized");
        }
        else if (get && path.Length == 1 && path[0] == "account")
            Send(response, 200, user);
        else if (get && path.Length == 1 && path[0] == "printers")
        {
            string printers = Path.Combine(dataDir, user, "printers.txt");
            Send(response, 200, File.Exists(printers) ? File.ReadAllText(printers) : "");
        }
        else if (path.Length == 3 && path[0] == "folders")
        {
            string folder = Path.Combine(dataDir, user, "folders", path[1]);
            string file = Path.Combine(folder, path[2]);
            if (get && path[2] == "" && Directory.Exists(folder))
                Send(response, 200, string.Concat(Directory.GetFiles(folder).Select(Path.GetFileName)
                    .Where(n => !n.StartsWith(".")).OrderBy(n => n, StringComparer.Ordinal).Select(n => n + "\n")));
            else if (get && path[2] != "")
                SendFile(response, file);
            else if (request.HttpMethod == "DELETE" && path[2] != "" && File.Exists(file))
            {
                File.Delete(file);
                Send(response, 200, "Deleted");
            }
            else
                Send(response, 404, "Not found");
        }
        else
            Send(response, 404, "Not found");
    }

    // The user name when the Basic credentials match a `user:password` line of accounts.txt, else null.
    static string Authenticate(HttpListenerRequest request)
    {
        string header = request.Headers["Authorization"];
        string accounts = Path.Combine(dataDir, "accounts.txt");
        if (header == null || !header.StartsWith("Basic ") || !File.Exists(accounts))
            return null;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); }
        catch (FormatException) { return null; }
        int colon = pair.IndexOf(':');
        return colon > 0 && File.ReadAllLines(accounts).Any(l => l.TrimEnd('\r') == pair) ? pair.Substring(0, colon) : null;
    }

    // 404 when the file is gone or cannot be read (a job listed whose content has vanished).
    static void SendFile(HttpListenerResponse response, string file)
    {
        byte[] body;
        try { body = File.ReadAllBytes(file); }
        catch (IOException) { Send(response, 404, "Not found"); return; }
        Send(response, 200, body);
    }

    static void Send(HttpListenerResponse response, int status, string text)
    {
        response.ContentType = "text/plain; charset=utf-8";
        Send(response, status, Encoding.UTF8.GetBytes(text));
    }

    static void Send(HttpListenerResponse response, int status, byte[] body)
    {
        response.StatusCode = status;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
