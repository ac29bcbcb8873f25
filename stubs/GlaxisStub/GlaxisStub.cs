// Stand-in for the Glaxis server, which can't be had here. It answers DorlaVex's two calls on
// http://localhost:8181/, the address that src/App.config names: a POST on a path ending in
// "send" stores the part named "file" of its multipart form as <data>/<ParentPID>/received/<n>.xml
// and answers a receipt (a request it can't read or store gets 500), and a
// GET on a path ending in "receive" hands out the oldest file of <data>/<ParentPID>/outbox/
// once, moving it to delivered/. Every request must carry a known ParentPID and Password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace GlaxisStub
{
    public class GlaxisServer
    {
        public const string Prefix = "http://localhost:8181/";

        private readonly string dataFolder;
        private readonly IDictionary<string, string> accounts;
        private readonly HttpListener listener = new HttpListener();

        public GlaxisServer(string dataFolder, IDictionary<string, string> accounts)
        {
            this.dataFolder = dataFolder;
            this.accounts = accounts;
            listener.Prefixes.Add(Prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Glaxis stand-in: " + e.Message);
                    try
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        context.Response.Abort(); // the reply was already under way
                    }
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string parentPID = request.QueryString["ParentPID"];
            string path = request.Url.AbsolutePath;
            byte[] reply = new byte[0];
            string known;
            if (parentPID == null || !accounts.TryGetValue(parentPID, out known) || known != request.QueryString["Password"])
            {
                response.StatusCode = 401;
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("send"))
            {
                string received = Directory.CreateDirectory(Path.Combine(dataFolder, parentPID, "received")).FullName;
                string name = (Directory.GetFiles(received, "*.xml").Length + 1) + ".xml";
                string boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
                MultipartReader form = new MultipartReader(boundary, request.InputStream);
                MultipartSection part;
                while ((part = form.ReadNextSectionAsync().Result).GetContentDispositionHeader().Name != "file") { }
                long length;
                using (FileStream file = File.Create(Path.Combine(received, name)))
                {
                    part.Body.CopyTo(file);
                    length = file.Length;
                }
                reply = Encoding.UTF8.GetBytes("<receipt><ParentPID>" + parentPID + "</ParentPID><file>" + name + "</file><bytes>" + length + "</bytes></receipt>");
            }
            else if (request.HttpMethod == "GET" && path.EndsWith("receive"))
            {
                DirectoryInfo outbox = Directory.CreateDirectory(Path.Combine(dataFolder, parentPID, "outbox"));
                FileInfo oldest = outbox.GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault();
                if (oldest == null)
                {
                    reply = Encoding.UTF8.GetBytes("<documents/>");
                }
                else
                {
                    reply = File.ReadAllBytes(oldest.FullName);
                    string delivered = Directory.CreateDirectory(Path.Combine(dataFolder, parentPID, "delivered")).FullName;
                    oldest.MoveTo(Path.Combine(delivered, oldest.Name), true);
                }
            }
            else
            {
                response.StatusCode = 404;
            }
            Console.WriteLine("Glaxis stand-in: " + request.HttpMethod + " " + path + " ParentPID=" + parentPID + " -> " + response.StatusCode);
            response.ContentType = "text/xml";
            response.ContentLength64 = reply.Length;
            response.OutputStream.Write(reply, 0, reply.Length);
            response.Close();
        }

        // dotnet run --project stubs/GlaxisStub -- <data folder> <ParentPID>=<Password> ...
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: GlaxisStub <data folder> <ParentPID>=<Password> ...");
                return;
            }
            Dictionary<string, string> accounts = new Dictionary<string, string>();
            foreach (string account in args.Skip(1))
            {
                int equals = account.IndexOf('=');
                accounts[account.Substring(0, equals)] = account.Substring(equals + 1);
            }
            new GlaxisServer(args[0], accounts).Start();
            Console.WriteLine("Glaxis stand-in listening on " + Prefix + " with data in " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
