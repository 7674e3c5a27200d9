// Stand-in for the phone's web server that loads the messaging service (namespace httpserv): a plain
// HTTP server on the loopback address, one request per connection, with the sign-in at /authent/,
// the pages' English texts (lang.txt) and the pages' own files (www/, blank placeholder images).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace httpserv
{
    public class Session
    {
        public string clientIP;
    }

    public class Sessions
    {
        private Dictionary<string, Session> list = new Dictionary<string, Session>();

        public Session getSessionFromSID(string sid, string clientIP)
        {
            lock (list)
            {
                Session s;
                return list.TryGetValue(sid, out s) && s.clientIP == clientIP ? s : null;
            }
        }

        public string createSession(string clientIP)
        {
            string sid = Guid.NewGuid().ToString("N");
            lock (list)
            {
                list[sid] = new Session { clientIP = clientIP };
            }
            return sid;
        }
    }

    public class HttpServer
    {
        public Sessions sessions = new Sessions();
        public int port;
        private TcpListener listener;
        private string servicePath;
        private Type serviceType;
        private static string www = Path.Combine(AppContext.BaseDirectory, "www");
        private static string[] files = Directory.GetFiles(www, "*", SearchOption.AllDirectories).Select(f => f.Substring(www.Length)).ToArray();
        private static Dictionary<string, string> types = new Dictionary<string, string> { { ".css", "text/css" }, { ".js", "text/javascript" }, { ".png", "image/png" } };

        public HttpServer(int port, string servicePath, Type serviceType)
        {
            this.servicePath = servicePath;
            this.serviceType = serviceType;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                Socket client = listener.AcceptSocket();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        Handle(client);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                    }
                });
            }
        }

        private void Handle(Socket client)
        {
            using (client)
            {
                HttpRequest req = new HttpRequest(this, client);
                if (req.Path.StartsWith(servicePath, StringComparison.Ordinal))
                {
                    Services.Service service = (Services.Service)Activator.CreateInstance(serviceType);
                    service.Request = req;
                    service.Exec();
                }
                else if (req.Path == "/authent/")
                {
                    string sid = sessions.createSession(Utils.ClientIP.getClientIP(client));
                    Reply(client, "302 Found", "Set-Cookie: SID=" + sid + "; Path=/\r\nLocation: /messaging/\r\n", new byte[0]);
                }
                else if (files.Contains(req.Path))
                {
                    Reply(client, "200 OK", "Content-Type: " + types[Path.GetExtension(req.Path)] + "\r\n", File.ReadAllBytes(www + req.Path));
                }
                else
                {
                    Reply(client, "404 Not Found", "", Encoding.ASCII.GetBytes("Not found"));
                }
                client.Shutdown(SocketShutdown.Both);
            }
        }

        internal static void Reply(Socket client, string status, string headers, byte[] body)
        {
            client.Send(Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\n" + headers + "Connection: close\r\n\r\n"));
            client.Send(body);
        }
    }

    public class HttpRequest
    {
        public HttpServer ServerInstance;
        public Socket client;
        public string Method;
        public string Path;
        public int ContentLength;
        public string SUserAgent;
        public string UaPixels;
        public Dictionary<string, string> Cookies = new Dictionary<string, string>();
        public Dictionary<string, string> GetParams = new Dictionary<string, string>();
        public NameValueCollection AllParams;

        public HttpRequest(HttpServer server, Socket client)
        {
            ServerInstance = server;
            this.client = client;
            NetworkStream stream = new NetworkStream(client);
            StringBuilder head = new StringBuilder();
            int b;
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && (b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split("\r\n");
            Method = lines[0].Split(' ')[0];
            string url = (lines[0] + " /").Split(' ')[1];
            int q = url.IndexOf('?');
            Path = q < 0 ? url : url.Substring(0, q);
            AllParams = HttpUtility.ParseQueryString(q < 0 ? "" : url.Substring(q + 1));
            foreach (string key in AllParams.AllKeys)
            {
                if (key != null)
                {
                    GetParams[key] = AllParams[key];
                }
            }
            foreach (string line in lines)
            {
                string[] header = line.Split(':', 2);
                string name = header[0].Trim().ToLowerInvariant();
                string value = header.Length > 1 ? header[1].Trim() : "";
                if (name == "content-length")
                {
                    ContentLength = int.Parse(value);
                }
                else if (name == "user-agent")
                {
                    SUserAgent = value;
                }
                else if (name == "ua-pixels")
                {
                    UaPixels = value;
                }
                else if (name == "cookie")
                {
                    foreach (string cookie in value.Split(';'))
                    {
                        string[] pair = cookie.Split('=', 2);
                        Cookies[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : "";
                    }
                }
            }
            byte[] body = new byte[ContentLength];
            stream.ReadExactly(body);
            AllParams.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
        }
    }

    public class HtmlPage
    {
        public static string docStart1 = "<!DOCTYPE html>\r\n<html><head>";
        public static string docStart2 = "</head><body>";
        public static string docEnd = "</body></html>";

        public static string HtmlEncode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        public class MenuItem
        {
            public string text, url, image, id;

            public MenuItem(string text, string url, string image, string id)
            {
                this.text = text;
                this.url = url;
                this.image = image;
                this.id = id;
            }
        }
    }

    public class Languages
    {
        private static Dictionary<string, string> texts = new Dictionary<string, string>();

        static Languages()
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "lang.txt")))
            {
                string[] pair = line.Split('=', 2);
                texts[pair[0]] = pair[1];
            }
        }

        public static string getText(string key)
        {
            return texts[key];
        }
    }
}

namespace httpserv.Services
{
    public abstract class Service
    {
        public HttpRequest Request;

        public abstract bool Exec();

        public bool sendResponse(Responses.Response response)
        {
            return response.Send();
        }
    }
}

namespace httpserv.Responses
{
    public abstract class Response
    {
        public HttpRequest request;
        public string encoding = "utf-8";
        public bool mustCloseConnection;

        public Response(HttpRequest req)
        {
            request = req;
        }

        public void SendResponseHeaders()
        {
            HttpServer.Reply(request.client, "200 OK", "Content-Type: text/html; charset=" + encoding + "\r\n", new byte[0]);
        }

        public void SendData(string data)
        {
            request.client.Send(Encoding.GetEncoding(encoding).GetBytes(data));
        }

        public abstract bool Send();
    }

    public class ErrorResponse : Response
    {
        public enum ResponseType
        {
            Redirect
        }

        public string newLocation;

        public ErrorResponse(HttpRequest req, ResponseType type) : base(req)
        {
        }

        public override bool Send()
        {
            HttpServer.Reply(request.client, "302 Found", "Location: " + newLocation + "\r\n", new byte[0]);
            return true;
        }
    }
}

namespace httpserv.Utils
{
    public class ClientIP
    {
        public static string getClientIP(Socket client)
        {
            return ((IPEndPoint)client.RemoteEndPoint).Address.ToString();
        }
    }
}
