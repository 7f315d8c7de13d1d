using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using UnityEngine;

/// <summary>
/// Resource files from the local cache folder, downloaded from the resource base URL when missing.
/// </summary>
public class NetLoad
{
    /// <summary>
    /// Notices of files saved in the cache, handed on to uiToui by UIMsgReceive.Update.
    /// </summary>
    public ConcurrentQueue<InterSource.Msgparam> mFinished = new ConcurrentQueue<InterSource.Msgparam>();
    private string mCachePath;
    private string mBaseUrl;
    private HttpClient mHttp = new HttpClient();
    /// <summary>
    /// Downloads under way: path to the msgTypes that are told when it is saved.
    /// </summary>
    private Dictionary<string, HashSet<int>> mLoading = new Dictionary<string, HashSet<int>>();

    public NetLoad(string cachePath, string baseUrl)
    {
        mCachePath = cachePath;
        mBaseUrl = baseUrl;
    }

    /// <summary>
    /// The file's bytes from the cache. Else null, and the file is downloaded once in the
    /// background; when it is saved, a notice with msgType and path is queued.
    /// </summary>
    public byte[] LoadData(string path, int msgType)
    {
        string file = Path.Combine(mCachePath, path);
        if (File.Exists(file))
        {
            return File.ReadAllBytes(file);
        }
        lock (mLoading)
        {
            if (mLoading.ContainsKey(path))
            {
                mLoading[path].Add(msgType);
                return null;
            }
            mLoading[path] = new HashSet<int> { msgType };
        }
        Download(path, file);
        return null;
    }

    private async void Download(string path, string file)
    {
        bool saved = false;
        try
        {
            byte[] data = await mHttp.GetByteArrayAsync(mBaseUrl + path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file + ".part", data);
            File.Move(file + ".part", file, true);
            saved = true;
        }
        catch (Exception e)
        {
            Debug.Log("download " + path + ": " + e.Message);
        }
        lock (mLoading)
        {
            // After a failed download, the next LoadData of the path tries again.
            if (saved)
            {
                foreach (int msgType in mLoading[path])
                {
                    InterSource.Msgparam param = new InterSource.Msgparam();
                    param.msgType = msgType;
                    param.msgStr = path;
                    mFinished.Enqueue(param);
                }
            }
            mLoading.Remove(path);
        }
    }
}
