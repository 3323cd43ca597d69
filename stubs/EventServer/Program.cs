// Stand-in for the event servers that GalleLia reads, devices that these machines lack. Started
// with the address to listen on, it serves port 80 there (as root). It answers
// /cgi-bin/streaming.cgi?data=evt with a multipart/x-mixed-replace stream and sends each line read
// on its standard input as one application/xml part, an event, to every open stream; a line read
// while no stream is open waits for the next one. Every other GET, an HTTP action, is answered
// with 200 and printed. It makes up no events of its own.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace EventServer
{
    static class Program
    {
        const string m_boundary = "event";

        static List<HttpListenerResponse> m_streams = new List<HttpListenerResponse>();

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + args[0] + ":80/");
            listener.Start();
            new Thread(SendInput) { IsBackground = true }.Start();
            Console.WriteLine("Serving events on http://" + args[0] + "/cgi-bin/streaming.cgi?data=evt");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                if (context.Request.Url.AbsolutePath == "/cgi-bin/streaming.cgi" && context.Request.QueryString["data"] == "evt")
                {
                    context.Response.ContentType = "multipart/x-mixed-replace; boundary=" + m_boundary;
                    context.Response.SendChunked = true;
                    byte[] delimiter = Encoding.UTF8.GetBytes("--" + m_boundary + "\r\n");
                    context.Response.OutputStream.Write(delimiter, 0, delimiter.Length);
                    context.Response.OutputStream.Flush();
                    lock (m_streams)
                    {
                        m_streams.Add(context.Response);
                        Monitor.PulseAll(m_streams);
                    }
                    Console.WriteLine("Stream opened for " + context.Request.RemoteEndPoint);
                }
                else
                {
                    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url);
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            }
        }

        static void SendInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(line);
                byte[] part = Encoding.UTF8.GetBytes("Content-Type: application/xml\r\nContent-Length: " + body.Length + "\r\n\r\n" + line + "\r\n--" + m_boundary + "\r\n");
                bool sent = false;
                lock (m_streams)
                {
                    while (!sent)
                    {
                        while (m_streams.Count == 0)
                        {
                            Monitor.Wait(m_streams);
                        }
                        foreach (HttpListenerResponse stream in m_streams.ToArray())
                        {
                            try
                            {
                                stream.OutputStream.Write(part, 0, part.Length);
                                stream.OutputStream.Flush();
                                sent = true;
                            }
                            catch (Exception)
                            {
                                m_streams.Remove(stream);
                                Console.WriteLine("Stream closed");
                            }
                        }
                    }
                }
                Console.WriteLine("Sent " + line);
            }
        }
    }
}
