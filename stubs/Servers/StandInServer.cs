// Stand-in servers: one HttpListener on 127.0.0.1 that serves stand-ins of the services the library calls, each service under
// its own path prefix, working on a copy of a data folder made in a temporary folder at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandInServers
{
    public sealed class StandInServer : IDisposable
    {
        // One line a service: it is made with the server and the data folder, and answers the prefixes it declares.
        static readonly Func<StandInServer, StandInService>[] ServiceFactories =
        {
            server => new JiraService(server),
            server => new DriveService(server),
            server => new SharePointService(server),
        };

        readonly HttpListener m_listener = new HttpListener();
        readonly List<StandInService> m_services;
        readonly Thread m_thread;

        StandInServer(int port, string sampleData)
        {
            Port = port;
            BaseAddress = $"http://127.0.0.1:{port}/";
            DataFolder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            CopyFolder(sampleData, DataFolder);
            m_services = ServiceFactories.Select(f => f(this)).ToList();
            m_listener.Prefixes.Add(BaseAddress);
            m_listener.Start();
            m_thread = new Thread(Listen) { IsBackground = true, Name = "StandInServer" };
            m_thread.Start();
        }

        public int Port { get; }
        public string BaseAddress { get; }
        public string DataFolder { get; }

        // The sample data that ships beside the program.
        public static string SampleData => Path.Combine(Path.GetDirectoryName(typeof(StandInServer).Assembly.Location), "data");

        // Starts the server on the port given, or on a free one for 0.
        public static StandInServer Start(int port = 0, string sampleData = null)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new StandInServer(port, sampleData ?? SampleData);
        }

        public T GetService<T>() where T : StandInService => m_services.OfType<T>().FirstOrDefault();

        void Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            try
            {
                foreach (var service in m_services)
                {
                    string prefix = service.Prefixes.FirstOrDefault(p => path.StartsWith(p, StringComparison.Ordinal));
                    if (prefix != null)
                    {
                        lock (service)
                            service.Handle(context, prefix, path.Substring(prefix.Length));
                        return;
                    }
                }
                StandInService.WriteText(context, HttpStatusCode.NotFound, "No stand-in serves " + path);
            }
            catch (Exception e)
            {
                try
                {
                    StandInService.WriteText(context, HttpStatusCode.InternalServerError, e.ToString());
                }
                catch (Exception)
                {
                }
            }
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from))
                return;
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void Dispose()
        {
            m_listener.Close();
            try
            {
                Directory.Delete(DataFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
