/*
 * Fetches HTTP resources on background threads and passes what comes back to callbacks, keyed by a
 * state object that the caller supplies. Init must run first, since Add drops requests while
 * m_running is false, and Close stops every request and waits for its thread. A stream request
 * tries its URIs until one connects and splits the multipart body in ReadParts. When a connection
 * breaks it reports the loss once and retries every second until RemoveRequest or Close sets
 * Removed. A transaction request takes the first full response, leaves the list and then raises
 * exactly one of the two events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Obnodex.Core
{
    /// <summary>
    /// Runs HTTP GET requests, each on its own thread. A stream request holds a multipart response
    /// open, hands each part on and connects again after a pause until it is removed; a transaction
    /// request makes one GET and ends in TransactionTerminatedEvent or TransactionErrorEvent.
    /// </summary>
    class ObnodexMultipartMetadataAcquisition
    {
        /// <summary>
        /// Pause between rounds of connection attempts, in milliseconds; it is waited on
        /// RemovedEvent, so a removal cuts it short.
        /// </summary>
        const int m_reconnectDelay = 1000;
        /// <summary>
        /// Used as the HttpWebRequest timeout and as the longest time Close waits for each thread,
        /// in milliseconds.
        /// </summary>
        const int m_connectTimeout = 5000;

        /// <summary>
        /// State shared between the caller, which sets Removed and aborts WebRequest, and the
        /// request's worker thread; the Request object itself is the lock for those two fields.
        /// </summary>
        class Request
        {
            public object State;
            public List<Uri> Uris;
            public string User;
            public string Password;
            public Action<object, string, string> OnData;
            public Action<object> OnLost;
            public Action<object, Uri> OnEstablished;
            /// <summary>
            /// Volatile because the worker reads it without taking the lock.
            /// </summary>
            public volatile bool Removed;
            public ManualResetEvent RemovedEvent = new ManualResetEvent(false);
            /// <summary>
            /// The request in flight, kept so that Stop can abort a blocked GetResponse or stream
            /// read.
            /// </summary>
            public HttpWebRequest WebRequest;
            public Thread Thread;
        }

        /// <summary>
        /// Live requests; this list is also the lock for m_running, so Add cannot start a thread
        /// after Close has taken its copy.
        /// </summary>
        private List<Request> m_requests = new List<Request>();
        private bool m_running = false;

        public event EventHandler<TransactionTerminatedEventArgs> TransactionTerminatedEvent;
        public event EventHandler<TransactionErrorEventArgs> TransactionErrorEvent;

        private static void Log(string msg)
        {
            ObnodexLog.Log("", msg);
        }

        public void Init()
        {
            // Streams and actions often go to the same host, more than the default two connections.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 100);
            lock (m_requests)
            {
                m_running = true;
            }
        }

        /// <summary>
        /// After Close, AddRequest calls are only logged until Init runs again.
        /// </summary>
        public void Close()
        {
            List<Request> requests;
            // The list is copied and cleared under the lock, while stopping and joining happen
            // outside it; a finishing transaction takes this lock to remove itself and would
            // otherwise block.
            lock (m_requests)
            {
                m_running = false;
                requests = new List<Request>(m_requests);
                m_requests.Clear();
            }
            foreach (Request request in requests)
            {
                Stop(request);
            }
            foreach (Request request in requests)
            {
                // Close may be called from a callback on a worker thread, and joining that thread
                // from itself would only stall for the whole timeout.
                if (request.Thread != Thread.CurrentThread)
                {
                    // Each thread gets at most m_connectTimeout; a thread still busy after that is
                    // not waited for, and as a background thread it does not keep the process
                    // alive.
                    request.Thread.Join(m_connectTimeout);
                }
            }
        }

        /// <summary>
        /// Stream form: user and password, when given, are the request's credentials.
        /// </summary>
        public void AddRequest(object state, List<Uri> uris, string user, string password,
            Action<object, string, string> onData, Action<object> onLost, Action<object, Uri> onEstablished)
        {
            Request request = new Request { State = state, Uris = uris, User = user, Password = password,
                OnData = onData, OnLost = onLost, OnEstablished = onEstablished };
            Add(request, () => RunStream(request));
        }

        /// <summary>
        /// Transaction form: with transaction false the request is a stream without the lost and
        /// established callbacks.
        /// </summary>
        public void AddRequest(object state, List<Uri> uris, string user, string password,
            Action<object, string, string> onData, bool transaction)
        {
            if (!transaction)
            {
                AddRequest(state, uris, user, password, onData, null, null);
                return;
            }
            Request request = new Request { State = state, Uris = uris, User = user, Password = password, OnData = onData };
            Add(request, () => RunTransaction(request));
        }

        public void RemoveRequest(object state)
        {
            List<Request> removed;
            lock (m_requests)
            {
                // Every request whose state equals the given one is removed, so duplicates go
                // together; an unknown state changes nothing.
                removed = m_requests.FindAll(r => r.State.Equals(state));
                m_requests.RemoveAll(r => r.State.Equals(state));
            }
            // Threads are not joined here, so a callback already under way can still arrive after
            // this returns.
            foreach (Request request in removed)
            {
                Stop(request);
            }
        }

        private void Add(Request request, ThreadStart run)
        {
            lock (m_requests)
            {
                if (!m_running)
                {
                    Log("Request ignored, acquisition not initialized: " + request.State);
                    return;
                }
                request.Thread = new Thread(run);
                request.Thread.IsBackground = true;
                // Added to the list before its thread starts, so a transaction that ends at once
                // still finds itself there to remove.
                m_requests.Add(request);
                request.Thread.Start();
            }
        }

        private void Stop(Request request)
        {
            // Under the request lock, so Open either sees Removed and gives up, or has already
            // stored the WebRequest that this Abort reaches.
            lock (request)
            {
                request.Removed = true;
                request.RemovedEvent.Set();
                if (request.WebRequest != null)
                {
                    // Abort makes a pending GetResponse or read throw in the worker, which then
                    // sees Removed and ends without logging.
                    request.WebRequest.Abort();
                }
            }
        }

        private HttpWebResponse Open(Request request, Uri uri)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
            // Covers GetResponse only; reads from the response stream fall under ReadWriteTimeout,
            // which is left at its default.
            webRequest.Timeout = m_connectTimeout;
            webRequest.KeepAlive = false;
            if (request.User != null)
            {
                webRequest.Credentials = new NetworkCredential(request.User, request.Password);
            }
            lock (request)
            {
                if (request.Removed)
                {
                    // A WebException, so the callers treat removal like any failed connection.
                    throw new WebException("Request removed");
                }
                request.WebRequest = webRequest;
            }
            // Outside the lock because it can block until the timeout, and Stop must be able to
            // abort it meanwhile.
            return (HttpWebResponse)webRequest.GetResponse();
        }

        private void RunTransaction(Request request)
        {
            bool done = false;
            // URIs are alternatives tried in order, and the first full response ends the search;
            // with an empty list, done stays false and the error event fires.
            foreach (Uri uri in request.Uris)
            {
                try
                {
                    using (HttpWebResponse response = Open(request, uri))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string content = reader.ReadToEnd();
                        // Call swallows handler exceptions, so a failing OnData still counts as
                        // success.
                        Deliver(request, response.ContentType, content);
                    }
                    done = true;
                    break;
                }
                catch (Exception ex)
                {
                    // HTTP error statuses also land here, since GetResponse throws a WebException
                    // for them; the next URI is tried.
                    Log("Request to " + uri + " failed: " + ex.Message);
                }
            }

            lock (m_requests)
            {
                m_requests.Remove(request);
            }
            try
            {
                if (done)
                {
                    TransactionTerminatedEvent?.Invoke(this, new TransactionTerminatedEventArgs { State = request.State });
                }
                else
                {
                    // Also raised when the request was removed before it finished, since Open then
                    // fails for every remaining URI.
                    TransactionErrorEvent?.Invoke(this, new TransactionErrorEventArgs { State = request.State });
                }
            }
            catch (Exception ex)
            {
                Log("Transaction handler failed: " + ex.Message);
            }
        }

        private void RunStream(Request request)
        {
            // The loss is reported once, until the next established connection.
            bool lostReported = false;
            // Only Removed ends this loop; connection failures never do.
            while (!request.Removed)
            {
                foreach (Uri uri in request.Uris)
                {
                    HttpWebResponse response;
                    try
                    {
                        response = Open(request, uri);
                    }
                    catch (Exception ex)
                    {
                        // Example: with two dead URIs, the first round logs both failures and
                        // reports the loss, and later rounds stay silent until a connection
                        // succeeds.
                        if (!request.Removed && !lostReported)
                        {
                            Log("Connection to " + uri + " failed: " + ex.Message);
                        }
                        continue;
                    }

                    using (response)
                    {
                        // A new connection re-arms the loss report, so the next break calls OnLost
                        // again.
                        lostReported = false;
                        if (request.OnEstablished != null)
                        {
                            Call(() => request.OnEstablished(request.State, uri));
                        }
                        try
                        {
                            // Returns at the end of the stream or on removal, and throws on an
                            // abort or a network error; in every case the session is over.
                            ReadParts(request, response);
                        }
                        catch (Exception ex)
                        {
                            if (!request.Removed)
                            {
                                Log("Connection to " + uri + " broken: " + ex.Message);
                            }
                        }
                    }
                    // Even a session that ended normally leads to a pause, and the next round
                    // starts again from the first URI.
                    break;
                }

                if (request.Removed)
                {
                    break;
                }
                // OnLost fires after the first failed round even if no connection ever succeeded,
                // and again after each session that ends.
                if (!lostReported)
                {
                    lostReported = true;
                    if (request.OnLost != null)
                    {
                        Call(() => request.OnLost(request.State));
                    }
                }
                request.RemovedEvent.WaitOne(m_reconnectDelay);
            }
        }

        /// <summary>
        /// Reads the parts of a multipart response until it ends; a part with a Content-Length is
        /// handed on as soon as its body is read, one without at the next boundary.
        /// </summary>
        private void ReadParts(Request request, HttpWebResponse response)
        {
            // Buffered because the line readers pull single bytes.
            Stream stream = new BufferedStream(response.GetResponseStream());
            string boundary = GetBoundary(response.ContentType);
            // A response that is not multipart is delivered whole as one part, after which
            // RunStream reconnects.
            if (boundary == null)
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    Deliver(request, response.ContentType, reader.ReadToEnd());
                }
                return;
            }

            // Example: boundary=event gives the delimiter --event, and the line --event-- closes
            // the stream.
            string delimiter = "--" + boundary;
            string line;
            // Any preamble before the first delimiter is skipped; StartsWith also accepts a
            // delimiter line with trailing text.
            do
            {
                line = ReadLine(stream);
            } while (line != null && !line.StartsWith(delimiter));

            // Each pass handles one part; line holds the delimiter read last, so the closing
            // delimiter, the end of the stream or a removal ends the loop.
            while (line != null && line != delimiter + "--" && !request.Removed)
            {
                string contentType = null;
                int length = -1;
                while ((line = ReadLine(stream)) != null && line != "")
                {
                    // Lines without a colon, or starting with one, are ignored, and so are all
                    // headers except the two below.
                    int colon = line.IndexOf(':');
                    if (colon <= 0)
                    {
                        continue;
                    }
                    string name = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = value;
                    }
                    else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        // A value that does not parse makes TryParse set length to 0, not -1, so
                        // the part is delivered empty and its body lines are skipped; a negative
                        // number is treated as no length.
                        int.TryParse(value, out length);
                    }
                }
                // The stream ended inside the headers, so the partial part is dropped.
                if (line == null)
                {
                    return;
                }

                MemoryStream body = new MemoryStream();
                if (length >= 0)
                {
                    // Read in a loop because Stream.Read may return fewer bytes than asked for.
                    byte[] buffer = new byte[length];
                    int read = 0;
                    int count;
                    while (read < length && (count = stream.Read(buffer, read, length - read)) > 0)
                    {
                        read += count;
                    }
                    // The stream ended before the declared length, so the part is dropped and the
                    // session is over.
                    if (read < length)
                    {
                        return;
                    }
                    // Delivered before the next delimiter arrives, so a part with a length reaches
                    // the caller as soon as its bytes are in.
                    Deliver(request, contentType, Encoding.UTF8.GetString(buffer));
                }
                byte[] raw;
                // Scans up to the next line beginning with the delimiter; with a length this only
                // skips the line break after the body, and without one it collects the body lines,
                // line breaks included.
                while ((raw = ReadRawLine(stream)) != null && !(line = ToText(raw)).StartsWith(delimiter))
                {
                    if (length < 0)
                    {
                        body.Write(raw, 0, raw.Length);
                    }
                }
                // No delimiter came before the end of the stream, so a part without a length is
                // not delivered.
                if (raw == null)
                {
                    return;
                }
                // Example: body lines "a\r\n" and "b\r\n" are delivered as "a\r\nb"; with bare
                // line feeds, "a\nb\n" becomes "a\nb".
                if (length < 0)
                {
                    // The line break before the boundary belongs to the boundary.
                    string text = Encoding.UTF8.GetString(body.ToArray());
                    Deliver(request, contentType, text.EndsWith("\r\n") ? text.Substring(0, text.Length - 2) : text.TrimEnd('\n'));
                }
            }
        }

        /// <summary>
        /// Returns the next line with its line break, or null at the end of the stream.
        /// </summary>
        private static byte[] ReadRawLine(Stream stream)
        {
            // Reads byte by byte so that nothing past the line is taken from the stream, which
            // keeps the length-based body reads aligned.
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                line.WriteByte((byte)b);
                if (b == '\n')
                {
                    break;
                }
            }
            // Null only at the end of the stream: a blank line still holds its line break, so it
            // stays distinct from the end.
            return line.Length == 0 ? null : line.ToArray();
        }

        private static string ToText(byte[] raw)
        {
            // Decoding one line at a time works because CR and LF bytes never occur inside a
            // multi-byte UTF-8 sequence.
            return Encoding.UTF8.GetString(raw).TrimEnd('\r', '\n');
        }

        private static string ReadLine(Stream stream)
        {
            byte[] raw = ReadRawLine(stream);
            return raw == null ? null : ToText(raw);
        }

        private static string GetBoundary(string contentType)
        {
            // Example: "multipart/x-mixed-replace; boundary=\"event\"" gives event; the media type
            // segment has no '=' and is passed over.
            if (contentType == null || !contentType.TrimStart().StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            foreach (string parameter in contentType.Split(';'))
            {
                // Split at the first '=' only, so a boundary that contains '=' keeps it.
                string[] pair = parameter.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("boundary", StringComparison.OrdinalIgnoreCase))
                {
                    return pair[1].Trim().Trim('"');
                }
            }
            return null;
        }

        private void Deliver(Request request, string contentType, string content)
        {
            // Runs on the request's worker thread, so handlers for different requests can run at
            // the same time.
            Call(() => request.OnData(request.State, contentType, content));
        }

        /// <summary>
        /// A callback that throws is logged; the reading goes on.
        /// </summary>
        private static void Call(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                Log("Callback failed: " + ex.Message);
            }
        }
    }
}
