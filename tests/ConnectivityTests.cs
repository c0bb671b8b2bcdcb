using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// A proxy on 127.0.0.1 that answers every request with one status and keeps the Proxy-Authorization headers
/// </summary>
sealed class TestProxy : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly List<string> Authorizations = new List<string>();

    public TestProxy(string status)
    {
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream);
                        for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        {
                            if (line.StartsWith("Proxy-Authorization:"))
                                lock (Authorizations) Authorizations.Add(line.Substring(20).Trim());
                        }
                        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }) { IsBackground = true }.Start();
    }

    public string Address
    {
        get { return "http://" + listener.LocalEndpoint; }
    }

    public void Dispose()
    {
        listener.Stop();
    }
}

public class ConnectivityTests
{
    /// <summary>
    /// Runs a job through the example, as the installer does, with http_proxy set to proxy
    /// </summary>
    static string RunExample(string proxy, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(Fixture.Output("example.exe"), string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        info.EnvironmentVariables["http_proxy"] = proxy;
        info.EnvironmentVariables.Remove("no_proxy");
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
    }

    [Fact]
    public void CanConnectToWeb_answers_by_what_the_proxy_says()
    {
        using (TestProxy open = new TestProxy("200 OK"))
            Assert.Equal("Yes", RunExample(open.Address, "CanConnectToWeb", "", ""));

        using (TestProxy closed = new TestProxy("407 Proxy Authentication Required"))
        {
            Assert.Equal("AuthRequired", RunExample(closed.Address, "CanConnectToWeb", @"DOM\user", "secret"));
            Assert.Contains("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(@"DOM\user:secret")), closed.Authorizations);
        }

        string nobody;
        using (TestProxy gone = new TestProxy("200 OK"))
            nobody = gone.Address;
        Assert.Equal("No", RunExample(nobody, "CanConnectToWeb", "", ""));
    }

    [Fact]
    public void GetProxyServer_returns_the_proxy_host_and_port()
    {
        Assert.Equal("127.0.0.1:3128", RunExample("http://127.0.0.1:3128", "GetProxyServer"));
    }
}
