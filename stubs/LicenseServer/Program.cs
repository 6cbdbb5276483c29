/*
 * Stand-in for the licence server that LicenseService asks for a trial. It listens on the address
 * given as its argument (default http://localhost:5077/) and answers every request with 403 and a
 * JSON error, so no trial or activation is ever granted. Point the program at it by setting
 * TORDALIO_LICENSE_SERVER to that address.
 */
using System.Net;
using System.Text;

namespace LicenseServer;

public static class Program
{
    public const string Refusal = "This licence server does not issue trials or activations.";

    public static void Main(string[] args)
    {
        using var listener = Start(args.FirstOrDefault() ?? "http://localhost:5077/");
        Console.WriteLine("Licence stand-in refusing every request on " + listener.Prefixes.First());
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("{\"error\":\"" + Refusal + "\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return listener;
    }
}
