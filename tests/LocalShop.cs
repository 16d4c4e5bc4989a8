/*
 * The shops' stand-in for the tests: an HTTPS site on 127.0.0.1:443 with a certificate that openssl
 * makes for each run. WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS points every host of Chromium's at it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

public class LocalShop : IDisposable
{
    /// <summary>
    /// Maps an exact request path, query included, to its content type and body; adding the same
    /// path again replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, KeyValuePair<string, byte[]>> pages = new Dictionary<string, KeyValuePair<string, byte[]>>();
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 443);
    private readonly X509Certificate2 certificate;

    public LocalShop()
    {
        // openssl writes the PKCS#12 file over this empty temp file, and the key and PEM go beside
        // it under added suffixes; "pass:" gives the empty password that the next line opens it
        // with.
        string pfx = Path.GetTempFileName();
        Process.Start("sh", "-c 'openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=shop -keyout " + pfx + ".key -out " + pfx + ".pem 2>/dev/null"
            + " && openssl pkcs12 -export -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey " + pfx + ".key -in " + pfx + ".pem -out " + pfx + "'").WaitForExit();
        certificate = new X509Certificate2(pfx, "");
        // Every host name resolves to this listener and the self-signed certificate is accepted.
        // Setting the variable in this process reaches both in-process windows and the mono
        // children that Run starts.
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--host-resolver-rules=\"MAP * 127.0.0.1\" --ignore-certificate-errors");
        listener.Start();
        // Serve is async void, so the loop moves to the next accept without waiting for the
        // current connection.
        Task.Run(async () => { while (true) Serve(await listener.AcceptTcpClientAsync()); });
    }

    public void Add(string path, string type, byte[] body) { pages[path] = new KeyValuePair<string, byte[]>(type, body); }

    public void Add(string path, string html) { Add(path, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html)); }

    private async void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (SslStream ssl = new SslStream(client.GetStream()))
            {
                await ssl.AuthenticateAsServerAsync(certificate);
                string head = "";
                byte[] buffer = new byte[4096];
                // Reads until the blank line that ends the headers; a connection closed before
                // then is dropped without a reply.
                while (!head.Contains("\r\n\r\n")) { int count = await ssl.ReadAsync(buffer, 0, buffer.Length); if (count == 0) return; head += Encoding.ASCII.GetString(buffer, 0, count); }
                KeyValuePair<string, byte[]> page;
                // "GET /shirt.png HTTP/1.1" splits to "/shirt.png".
                bool found = pages.TryGetValue(head.Split(' ')[1], out page);
                byte[] body = found ? page.Value : new byte[0];
                // On a miss, page is the default, so Content-Type goes out empty; Connection:
                // close keeps it to one request per connection.
                byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + (found ? "200 OK" : "404 Not Found") + "\r\nContent-Type: " + page.Key + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                await ssl.WriteAsync(response, 0, response.Length);
                await ssl.WriteAsync(body, 0, body.Length);
            }
        }
        catch { }
    }

    public void Dispose() { listener.Stop(); }
}
