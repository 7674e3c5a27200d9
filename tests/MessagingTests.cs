using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MessagingTests
{
    static httpserv.HttpServer server = new httpserv.HttpServer(0, "/messaging/", Type.GetType("MessagingService.MessagingService, MessagingService", true));

    static string Http(string path, string headers = "", string body = "")
    {
        using (TcpClient client = new TcpClient("127.0.0.1", server.port))
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            NetworkStream stream = client.GetStream();
            stream.Write(Encoding.UTF8.GetBytes((body == "" ? "GET " : "POST ") + path + " HTTP/1.0\r\n" + headers + "Content-Length: " + data.Length + "\r\n\r\n"));
            stream.Write(data);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    static string SignedIn(string path, string headers = "", string body = "")
    {
        string authent = Http("/authent/");
        int start = authent.IndexOf("SID=") + 4;
        return Http(path, "Cookie: SID=" + authent.Substring(start, authent.IndexOf(';', start) - start) + "\r\n" + headers, body);
    }

    [Fact]
    public void SignInGate()
    {
        Assert.Contains("Location: /authent/", Http("/messaging/"));
        Assert.Contains("Location: /authent/", Http("/messaging/", "Cookie: SID=unknown\r\n"));
        Assert.StartsWith("HTTP/1.0 200 OK", SignedIn("/messaging/?page=newmessage"));
    }

    [Fact]
    public void FormListsContactsWithMobileNumber()
    {
        File.WriteAllText("contacts.txt", "Ann\t+111\nBob\t\n");
        string page = SignedIn("/messaging/?page=newmessage");
        Assert.Contains("Ann (+111)</a>", page);
        Assert.DoesNotContain("Bob", page);
        Assert.DoesNotContain("No contact", page);
        File.WriteAllText("contacts.txt", "");
        Assert.Contains("No contact", SignedIn("/messaging/?page=newmessage"));
    }

    [Fact]
    public void DesktopIE6GetsAlphaImageLoader()
    {
        string ie6 = "User-Agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)\r\n";
        string page = SignedIn("/messaging/?page=newmessage", ie6);
        Assert.Contains("AlphaImageLoader(src='/img/messaging.png'", page);
        Assert.DoesNotContain("<img", page);
        Assert.Contains("<img src=\"/img/messaging.png\"", SignedIn("/messaging/?page=newmessage", ie6 + "UA-pixels: 240x320\r\n"));
    }
}
