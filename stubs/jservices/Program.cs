// Stand-in for the licence web service (jservices.svc), which always refuses: GET .../GetRegSerial/{ProductID}/{BaseNumber}/{PinCode}
// answers the body "null" (no serial), .../UpdateRegSerial/... answers 403 and anything else 404. It listens on 127.0.0.1
// at the port given as its first argument and prints each request on one line.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace jservices
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine("{0} {1}", context.Request.HttpMethod, path);
                HttpListenerResponse response = context.Response;
                if (context.Request.HttpMethod == "GET" && Regex.IsMatch(path, "/GetRegSerial/[^/]+/[^/]+/[^/]+$"))
                {
                    byte[] body = Encoding.UTF8.GetBytes("null");
                    response.ContentType = "application/json; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else if (path.Contains("/UpdateRegSerial/"))
                {
                    response.StatusCode = 403;
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }
    }
}
