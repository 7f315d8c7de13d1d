// Plain stand-in for the game's server and its file server, not the real server: it answers the
// two shop panels' requests from a data file on 127.0.0.1, and serves the icons over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GameServer
{
    /// <summary>
    /// Reads a data file of lines "sclb tier", "tehui category cost items key" and "item typeid
    /// iconid quality", keeps which tiers and bundles are claimed, and prints each request it gets.
    /// </summary>
    public class Server : IDisposable
    {
        /// <summary>
        /// State code of a claimed first top-up tier.
        /// </summary>
        private const string Claimed = "Y";
        private List<string> mTiers = new List<string>();
        private List<string[]> mBundles = new List<string[]>();
        private Dictionary<string, string> mItems = new Dictionary<string, string>();
        private HashSet<string> mClaimed = new HashSet<string>();
        private List<TcpClient> mClients = new List<TcpClient>();
        private TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
        private HttpListener mHttp = new HttpListener();

        public int Port;
        public string BaseUrl;

        public Server(string dataFile)
        {
            foreach (string line in File.ReadAllLines(dataFile))
            {
                string[] field = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (field.Length == 2 && field[0] == "sclb")
                {
                    mTiers.Add(field[1]);
                }
                else if (field.Length == 5 && field[0] == "tehui")
                {
                    mBundles.Add(field.Skip(1).ToArray());
                }
                else if (field.Length == 4 && field[0] == "item")
                {
                    mItems[field[1]] = field[2] + "\t" + field[3];
                }
            }
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            // HttpListener takes no port 0: a free port is found first.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            mHttp.Prefixes.Add(BaseUrl);
            mHttp.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            new Thread(ServeFiles) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            mListener.Stop();
            mHttp.Close();
            lock (mClients)
            {
                mClients.ForEach(c => c.Close());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = mListener.AcceptTcpClient();
                    lock (mClients)
                    {
                        mClients.Add(client);
                    }
                    new Thread(() => Talk(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // Stopped.
            }
        }

        private void Talk(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("server < " + line.Replace('\t', ' '));
                    string reply;
                    lock (mClaimed)
                    {
                        reply = Answer(line.Split('\t'));
                    }
                    if (reply != null)
                    {
                        writer.WriteLine(reply);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The connection closed.
            }
        }

        /// <summary>
        /// The reply line to a request, or null when there is none.
        /// </summary>
        private string Answer(string[] field)
        {
            if (field[0] == "item")
            {
                return mItems.ContainsKey(field[1]) ? "item\t" + field[1] + "\t" + mItems[field[1]] : null;
            }
            string msg = field[3].Split('?')[0];
            if (field[1] == "sclb" && msg == string.Empty)
            {
                return "ui\tShouChong\tInit\t" + string.Join(":", mTiers.Select(TierText));
            }
            if (field[1] == "sclb")
            {
                // Tier fields: [0] index, [1] value, [2] claim key, [3] state; only state E claims.
                bool claimable = mTiers.Any(t => t.Split('_')[2] == msg && t.Split('_')[3] == "E");
                return claimable && mClaimed.Add(msg) ? "ui\tShouChong\tSetState\t" + msg : null;
            }
            if (field[1] == "tehui")
            {
                // Bundle fields: [0] category, [1] cost, [2] items, [3] claim key.
                int index = mBundles.FindIndex(b => b[0] == msg);
                if (index >= 0)
                {
                    string[] b = mBundles[index];
                    return "ui\tTeHui\tGetTeHuiDate\t" + b[1] + "_" + index + ";" + b[2] + ";" + (mClaimed.Contains(b[3]) ? "NONE" : b[3]);
                }
                index = mBundles.FindIndex(b => b[3] == msg);
                return index >= 0 && mClaimed.Add(msg) ? "ui\tTeHui\tLingQuResult\t" + index : null;
            }
            return null;
        }

        private string TierText(string tier)
        {
            string[] field = tier.Split('_');
            if (mClaimed.Contains(field[2]))
            {
                field[3] = Claimed;
            }
            return string.Join("_", field);
        }

        /// <summary>
        /// Serves GET data/i/name from the data/i folder beside the program.
        /// </summary>
        private void ServeFiles()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = mHttp.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    Console.WriteLine("server < GET " + path);
                    string file = Path.Combine(AppContext.BaseDirectory, "data", "i", Path.GetFileName(path));
                    if (path.StartsWith("/data/i/") && File.Exists(file))
                    {
                        context.Response.OutputStream.Write(File.ReadAllBytes(file));
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // Stopped.
            }
        }
    }
}
