// Stand-in for the product's VM frontend: given a port, it listens on 127.0.0.1 at that port, answers the
// POST to the QuitFrontend route, prints the reason and VM name that it got, and exits.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

class Frontend
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/QuitFrontend/", args[0]));
        listener.Start();
        Console.WriteLine("Frontend listening at port {0}", args[0]);
        HttpListenerContext context = listener.GetContext();
        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
        string reason = body.Split('&').Select(pair => pair.Split('='))
            .Where(pair => pair[0] == "reason").Select(pair => Uri.UnescapeDataString(pair[1])).FirstOrDefault();
        Console.WriteLine("Quit: reason {0}, vmname {1}", reason, context.Request.Headers["vmname"]);
        byte[] response = Encoding.UTF8.GetBytes("{\"success\":true}");
        context.Response.Close(response, true);
        listener.Stop();
    }
}
