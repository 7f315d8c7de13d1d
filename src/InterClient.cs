using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using InterMsg;

/// <summary>
/// The game's network client: one line a message over TCP, its fields split by a tab. A receive
/// thread puts item definitions into mItemDesp2 and queues panel replies for the main thread.
/// </summary>
public class InterClient
{
    public Dictionary<int, InterItemDef> mItemDesp2 = new Dictionary<int, InterItemDef>();
    /// <summary>
    /// Panel replies, each [object name, method, message], handed on by UIMsgReceive.Update.
    /// </summary>
    public ConcurrentQueue<string[]> mUIMsg = new ConcurrentQueue<string[]>();
    private StreamWriter mWriter;

    public InterClient(string host, int port)
    {
        NetworkStream stream = new TcpClient(host, port).GetStream();
        mWriter = new StreamWriter(stream);
        mWriter.AutoFlush = true;
        mWriter.NewLine = "\n";
        Thread thread = new Thread(() => Receive(new StreamReader(stream)));
        thread.IsBackground = true;
        thread.Start();
    }

    public void IconTalk(string type, string name, string msg)
    {
        mWriter.WriteLine("talk\t" + type + "\t" + name + "\t" + msg);
    }

    public void GetItemDesp(int typeid, string name)
    {
        mWriter.WriteLine("item\t" + typeid + "\t" + name);
    }

    private void Receive(StreamReader reader)
    {
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] field = line.Split('\t');
                if (field[0] == "item")
                {
                    InterItemDef def = new InterItemDef();
                    def.mIconID = int.Parse(field[2]);
                    def.mQuality = int.Parse(field[3]);
                    lock (mItemDesp2)
                    {
                        mItemDesp2[int.Parse(field[1])] = def;
                    }
                }
                else if (field[0] == "ui")
                {
                    mUIMsg.Enqueue(new string[] { field[1], field[2], field[3] });
                }
            }
        }
        catch (IOException)
        {
            // The connection closed.
        }
    }
}
