/*
 * Stand-in for an ASP.NET web server (xsp4 does not start under Debian's Mono). It serves one
 * folder, holding .asmx files and their bin/, through Mono's own System.Web: an application
 * domain made by ApplicationHost.CreateApplicationHost runs each request that an HttpListener
 * takes on 127.0.0.1, with its method, headers and body.
 *
 *   mono bin/ltwsgate/bin/AspNetHost.exe PORT [FOLDER]
 *
 * FOLDER defaults to the folder above this program's bin/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AspNetHost
{
    public static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string folder = args.Length > 1 ? Path.GetFullPath(args[1])
                : Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + folder + " on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => serve(host, context));
            }
        }

        static void serve(Host host, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                List<string> headers = new List<string>();
                foreach (string name in request.Headers.AllKeys)
                {
                    headers.Add(name);
                    headers.Add(request.Headers[name]);
                }
                MemoryStream body = new MemoryStream();
                request.InputStream.CopyTo(body);
                Reply reply = host.Process(request.HttpMethod, request.Url.AbsolutePath, request.Url.Query.TrimStart('?'),
                    headers.ToArray(), body.ToArray(), request.RemoteEndPoint.Address.ToString(), request.RemoteEndPoint.Port,
                    request.LocalEndPoint.Port);
                response.StatusCode = reply.Status;
                for (int i = 0; i < reply.Headers.Count; i += 2)
                {
                    string name = reply.Headers[i];
                    // The ASP.NET Content-Length is dropped here, and the listener sets it from
                    // the buffered body instead.
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        response.ContentType = reply.Headers[i + 1];
                    else
                        response.AddHeader(name, reply.Headers[i + 1]);
                }
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }

    [Serializable]
    public class Reply
    {
        public int Status = 200;
        public List<string> Headers = new List<string>();
        public byte[] Body;
    }

    /// <summary>Lives in the ASP.NET application domain and runs each request there.</summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Reply Process(string verb, string path, string query, string[] headers, byte[] body,
            string remoteAddress, int remotePort, int localPort)
        {
            WorkerRequest wr = new WorkerRequest(verb, path, query, headers, body, remoteAddress, remotePort, localPort);
            HttpRuntime.ProcessRequest(wr);
            wr.Done.WaitOne();
            wr.Reply.Body = wr.Output.ToArray();
            return wr.Reply;
        }
    }

    class WorkerRequest : HttpWorkerRequest
    {
        readonly string verb, path, query, remoteAddress;
        readonly string[] headers;
        readonly byte[] body;
        readonly int remotePort, localPort;
        public readonly Reply Reply = new Reply();
        public readonly MemoryStream Output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public WorkerRequest(string verb, string path, string query, string[] headers, byte[] body,
            string remoteAddress, int remotePort, int localPort)
        {
            this.verb = verb; this.path = path; this.query = query; this.headers = headers; this.body = body;
            this.remoteAddress = remoteAddress; this.remotePort = remotePort; this.localPort = localPort;
        }

        // The page is the part of the path up to the first file with an extension; the rest is PathInfo.
        int pageEnd()
        {
            int dot = path.IndexOf('.');
            if (dot < 0)
                return path.Length;
            int slash = path.IndexOf('/', dot);
            return slash < 0 ? path.Length : slash;
        }

        public override string GetUriPath() { return path; }
        public override string GetFilePath() { return path.Substring(0, pageEnd()); }
        public override string GetPathInfo() { return path.Substring(pageEnd()); }
        public override string GetQueryString() { return query; }
        public override string GetRawUrl() { return query.Length > 0 ? path + "?" + query : path; }
        public override string GetHttpVerbName() { return verb; }
        /// <summary>
        /// This stub always reports HTTP/1.1, whatever version the client sent, unlike a real
        /// server, which reports the request's own version.
        /// </summary>
        public override string GetHttpVersion() { return "HTTP/1.1"; }
        public override string GetRemoteAddress() { return remoteAddress; }
        public override int GetRemotePort() { return remotePort; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return localPort; }
        public override string GetServerName() { return "127.0.0.1"; }
        public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
        public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
        public override string GetFilePathTranslated() { return MapPath(GetFilePath()); }

        public override string MapPath(string virtualPath)
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        string header(string name)
        {
            for (int i = 0; i < headers.Length; i += 2)
                if (headers[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                    return headers[i + 1];
            return null;
        }

        public override string GetKnownRequestHeader(int index)
        {
            return header(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return header(name);
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> unknown = new List<string[]>();
            for (int i = 0; i < headers.Length; i += 2)
                if (GetKnownRequestHeaderIndex(headers[i]) < 0)
                    unknown.Add(new string[] { headers[i], headers[i + 1] });
            return unknown.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return body.Length; }
        /// <summary>
        /// The whole body was read into memory before the request started, so no further bytes are
        /// ever read here.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription) { Reply.Status = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            Reply.Headers.Add(GetKnownResponseHeaderName(index));
            Reply.Headers.Add(value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Reply.Headers.Add(name);
            Reply.Headers.Add(value);
        }

        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream f = File.OpenRead(filename))
            {
                f.Seek(offset, SeekOrigin.Begin);
                byte[] buffer = new byte[length];
                int n = f.Read(buffer, 0, buffer.Length);
                Output.Write(buffer, 0, n);
            }
        }

        /// <summary>
        /// This stub throws for handle-based file sends, where a real host writes the file's bytes.
        /// </summary>
        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Flushing does nothing in this stub; output stays in Output until EndOfRequest, so the
        /// client receives nothing before the page finishes.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { Done.Set(); }
    }
}
