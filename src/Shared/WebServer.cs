using System;
using System.Net;
using System.Text;
using System.Threading;

namespace SystemShared.SimpleWebServer
{
    /// <summary>
    /// Answers each request to the prefix with the handler's string, on pool threads.
    /// </summary>
    public class WebServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string> _responderMethod;

        public WebServer(Func<HttpListenerRequest, string> method, string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _responderMethod = method;
        }

        public bool IsListening => _listener.IsListening;

        /// <summary>
        /// Starts listening and returns at once; Stop ends it and Run may start it again.
        /// </summary>
        public void Run()
        {
            _listener.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    ThreadPool.QueueUserWorkItem(__ => Answer(context));
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                var buffer = Encoding.UTF8.GetBytes(_responderMethod(context.Request) ?? string.Empty);
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // the handler failed, or stopped the listener and so dropped the connection
            }
        }

        public void Stop()
        {
            _listener.Stop();
        }
    }
}
