// The start: runs the web server stand-in with the messaging service at /messaging/ on the port given.
using System;
using System.Threading;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            Type service = Type.GetType("MessagingService.MessagingService, MessagingService", true);
            httpserv.HttpServer server = new httpserv.HttpServer(args.Length > 0 ? int.Parse(args[0]) : 8080, "/messaging/", service);
            Console.WriteLine("http://127.0.0.1:" + server.port + "/messaging/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
