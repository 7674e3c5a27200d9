/*
 * xUnit tests that drive the messaging service end to end through the stub HTTP server, writing
 * raw requests over TCP and checking the returned HTML and the text files the stubs use in the
 * working folder. Http sends one request and reads the whole reply, and SignedIn first gets a
 * fresh session cookie from /authent/. For a post, SignedIn also copies the hidden token from the
 * new-message form. The tests share contacts.txt, inbox.txt, outbox.txt and sent.txt, and the
 * assembly attribute makes them run one after another.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MessagingTests
{
    /// <summary>
    /// Port 0 lets the listener take any free port, and the constructor stores the bound port in
    /// server.port, which Http connects to.
    /// </summary>
    static httpserv.HttpServer server = new httpserv.HttpServer(0, "/messaging/", Type.GetType("MessagingService.MessagingService, MessagingService", true));

    /// <summary>
    /// An empty body gives a GET and any other body a POST, and Content-Length is always sent. The
    /// server answers with HTTP/1.0 and closes the connection, so ReadToEnd returns the status
    /// line, the headers and the body together.
    /// </summary>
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

    /// <summary>
    /// Cuts the SID out of the Set-Cookie header: "Set-Cookie: SID=abc; Path=/" gives "abc". In the
    /// token step, 20 is the length of name="token" value=", so the token is read up to the next
    /// quote. Passing token false sends a post without a token.
    /// </summary>
    static string SignedIn(string path, string headers = "", string body = "", bool token = true)
    {
        string authent = Http("/authent/");
        int start = authent.IndexOf("SID=") + 4;
        headers = "Cookie: SID=" + authent.Substring(start, authent.IndexOf(';', start) - start) + "\r\n" + headers;
        if (body != "" && token)
        {
            string form = Http("/messaging/?page=newmessage", headers);
            start = form.IndexOf("name=\"token\" value=\"") + 20;
            body += "&token=" + form.Substring(start, form.IndexOf('"', start) - start);
        }
        return Http(path, headers, body);
    }

    [Fact]
    public void SignInGate()
    {
        // A missing cookie and an SID that createSession never returned both lead to the redirect.
        Assert.Contains("Location: /authent/", Http("/messaging/"));
        Assert.Contains("Location: /authent/", Http("/messaging/", "Cookie: SID=unknown\r\n"));
        Assert.StartsWith("HTTP/1.0 200 OK", SignedIn("/messaging/?page=newmessage"));
    }

    [Fact]
    public void FormListsContactsWithMobileNumber()
    {
        // Bob has an empty mobile number, so he is not listed, and an empty file must show the "No
        // contact" text.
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
        // The same IE6 user agent gets the AlphaImageLoader filter, but it gets a plain img tag
        // once a UA-pixels header is present.
        string ie6 = "User-Agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)\r\n";
        string page = SignedIn("/messaging/?page=newmessage", ie6);
        Assert.Contains("AlphaImageLoader(src='/img/messaging.png'", page);
        Assert.DoesNotContain("<img", page);
        Assert.Contains("<img src=\"/img/messaging.png\"", SignedIn("/messaging/?page=newmessage", ie6 + "UA-pixels: 240x320\r\n"));
    }

    /// <summary>
    /// Writes a line for each argument: sender "+i", the UTC time that many seconds ago, the flag i
    /// % 2 and the text. Inbox(10, 600) gives "+0 … 0 Text 0" and "+1 … 1 Text 1". Flag 0 renders
    /// as unreadMsg and flag 1 as readMsg.
    /// </summary>
    static void Inbox(params int[] secondsAgo)
    {
        File.WriteAllLines("inbox.txt", secondsAgo.Select((s, i) => "+" + i + "\t" + DateTime.UtcNow.AddSeconds(-s).ToString("yyyy-MM-dd HH:mm:ss") + "\t" + i % 2 + "\tText " + i));
    }

    [Fact]
    public void InboxPaging()
    {
        // With twelve messages, page 1 holds +0 through +9 and page 2 holds +10 and +11. The
        // page=0 request must give the same page as page 1.
        Inbox(Enumerable.Repeat(10, 12).ToArray());
        string page1 = SignedIn("/messaging/");
        Assert.Contains("Inbox (12 messages)", page1);
        Assert.Contains("<div class=\"unreadMsg\"><span class=\"msgDesc\">From :</span> +0<", page1);
        Assert.Contains("<div class=\"readMsg\"><span class=\"msgDesc\">From :</span> +9<", page1);
        Assert.DoesNotContain("+10<", page1);
        Assert.Contains("Previous - <span style=\"background-color:#FFDDAA;\">1</span> - <a href=\"?page=2\">2</a> - <a href=\"?page=2\">Next</a>", page1);
        string page2 = SignedIn("/messaging/?page=2");
        Assert.Contains("+11<", page2);
        Assert.DoesNotContain("+9<", page2);
        Assert.Contains("<a href=\"?page=1\">Previous</a> - <a href=\"?page=1\">1</a> - <span style=\"background-color:#FFDDAA;\">2</span> - Next", page2);
        Assert.Equal(page1, SignedIn("/messaging/?page=0"));
        File.Delete("inbox.txt");
        Assert.Contains("There is no message in the inbox.", SignedIn("/messaging/"));
    }

    [Fact]
    public void HowLongAgo()
    {
        // Ages in seconds: 10 is a few seconds, 600 is 10 minutes, 3700 is 1 hour, 7300 is 2
        // hours, 200000 (about 2.3 days) is 2 days, and 900000 (about 10.4 days) is more than a
        // week.
        Inbox(10, 600, 3700, 7300, 200000, 900000);
        string page = SignedIn("/messaging/");
        foreach (string ago in new[] { "a few seconds ago", "10 minutes ago", "1 hour ago", "2 hours ago", "2 days ago", "more than a week ago" })
        {
            Assert.Contains("(" + ago + ")", page);
        }
    }

    [Fact]
    public void SendSavesToSentFolder()
    {
        File.WriteAllText("contacts.txt", "Ann\t+111\n");
        File.Delete("outbox.txt");
        File.Delete("sent.txt");
        // Forged: a link from another site, and a post without the form's token
        SignedIn("/messaging/?recipient=%2B111&smsbody=Forged");
        SignedIn("/messaging/", "", "recipient=%2B111&smsbody=Forged", false);
        // %C3%A9 is é in UTF-8 and comes back as &#233;. RequestDeliveryReport=chk becomes flag 1
        // in outbox.txt.
        string page = SignedIn("/messaging/", "", "recipient=%2B111&recipientName=Ann&smsbody=H%C3%A9llo&RequestDeliveryReport=chk");
        Assert.Contains("<div class=\"success\"><span style=\"font-weight:bold;\">Message sent :</span><br/> H&#233;llo<br/><br/>To : +111<br/>A delivery report was requested.</div>", page);
        // The expected outbox.txt holds only these two messages, so neither forged request may
        // send. In sent.txt this message has the number in the name column, while the first one
        // has Ann.
        Assert.DoesNotContain("delivery report was requested", SignedIn("/messaging/", "", "recipient=%2B111&recipientName=Zed&smsbody=Hi"));
        Assert.Equal("+111\t1\tH\u00e9llo\n+111\t0\tHi\n", File.ReadAllText("outbox.txt"));
        Assert.Equal("+111\tAnn\tH\u00e9llo\n+111\t+111\tHi\n", File.ReadAllText("sent.txt"));
    }

    [Fact]
    public void EmptyRecipientIsNotSent()
    {
        // The stub SmsMessage.Send throws on an empty recipient, and the page must show the error
        // and leave sent.txt uncreated.
        File.Delete("sent.txt");
        string page = SignedIn("/messaging/", "", "recipient=&smsbody=Hi");
        Assert.Contains("<div class=\"error\"><span style=\"font-weight:bold;color:red;\">Message not sent :</span>", page);
        Assert.False(File.Exists("sent.txt"));
    }
}
