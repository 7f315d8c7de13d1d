/*
 * Stands in for a Unity scene: it starts the server, points the global client and loader at it,
 * and builds the UI Root tree. That tree holds the shared receiver, an inactive prefab holder with
 * the reward item, and the ShouChong and TeHui panels wired to both. Run advances frames at a
 * fixed step, Show prints a subtree as text, and Dispose removes the tree, the server and the
 * cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GameServer;
using UnityEngine;

/// <summary>
/// Does Unity's part: builds the scene as Unity would load it, connects the game's client and
/// resource loader to the game server stand-in, and runs the frames.
/// </summary>
public class Scene : IDisposable
{
    public Server Server;
    public string CachePath;
    public GameObject Root;
    public UIMsgReceive Receive;
    public ShouChong ShouChong;
    public TeHui TeHui;

    /// <summary>
    /// Starts the server stand-in with dataFile (null: its own), builds the scene and runs its
    /// first frame.
    /// </summary>
    public Scene(string dataFile)
    {
        Server = new Server(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data", "server.txt"));
        // The temporary cache folder belongs to this scene alone and is deleted recursively in
        // Dispose.
        CachePath = Directory.CreateTempSubdirectory("shop-cache").FullName;
        // Both globals must be set before the first frame, because UIMsgReceive.Update drains the
        // queues of Global.mInterClient and Global.netload.
        Global.mInterClient = new InterClient("127.0.0.1", Server.Port);
        Global.netload = new NetLoad(CachePath, Server.BaseUrl);

        Root = new GameObject("UI Root");
        Receive = Add<UIMsgReceive>(Root.transform, "UIMsgReceive");
        Global.mUIReceive = Receive.gameObject;
        // Global.OpenCloseSound plays the AudioSource found on Global.mUIReceive, so it is
        // attached here.
        Receive.gameObject.AddComponent<AudioSource>().clip = new AudioClip { name = "button" };
        Receive.SelectedEffectTime = 0.1f;
        Receive.SelectedEffect = Atlas(64, 64, "0001", "0002", "0003", "0004");
        // This gives 20 sprite names of colour plus frame, Blue0 to Red3. SevenDayItem forms them
        // as EffectColor plus an mEffectID that cycles 0 to 3.
        Receive.Res_ItemEffect = Atlas(64, 64, (from c in new[] { "Blue", "Purple", "Yellow", "Orange", "Red" } from i in Enumerable.Range(0, 4) select c + i).ToArray());
        Receive.JiaZai = Node(Receive.transform, "JiaZai");
        Receive.itemTipPanel = Add<ItemTipPanel>(Receive.transform, "ItemTipPanel");
        Receive.itemTipPanel.TypeID = Add<UILabel>(Receive.itemTipPanel.transform, "TypeID");
        // The tip starts hidden, and ItemTipPanel.Init shows it.
        Receive.itemTipPanel.gameObject.SetActive(false);
        Receive.ChongZhi = Node(Receive.transform, "ChongZhi");
        // The recharge node stays hidden until uiToui gets msgType 5890.
        Receive.ChongZhi.SetActive(false);

        // Prefabs are not in the scene: their holder stays inactive.
        GameObject prefabs = Node(Root.transform, "Prefabs");
        prefabs.SetActive(false);
        SevenDayItem item = Add<SevenDayItem>(prefabs.transform, "Item");
        item.ItemTex = Add<UITexture>(item.transform, "ItemTex");
        item.ItemEffect = Add<UISprite>(item.transform, "ItemEffect");
        item.Num = Add<UILabel>(item.transform, "Num");
        item.Num.transform.localPosition = new Vector3(30, -30, 0);
        Shader shader = Shader.Find("Unlit/Transparent Colored");

        ShouChong = Add<ShouChong>(Root.transform, "ShouChong");
        ShouChong.Nv = Add<UITexture>(ShouChong.transform, "Nv");
        ShouChong.ItemPrefab = item.gameObject;
        ShouChong._UIMsgReceive = Receive;
        ShouChong.Item_Shader = shader;
        // The five lists are filled in the same order, so index i in each refers to tier i+1.
        for (int i = 0; i < 3; i++)
        {
            Transform tier = Node(ShouChong.transform, "Tier" + (i + 1)).transform;
            // The tiers sit 150 apart: i = 0, 1, 2 give y = 150, 0, -150.
            tier.localPosition = new Vector3(0, 150 - 150 * i, 0);
            ShouChong.JiaZhi.Add(Add<UILabel>(tier, "JiaZhi"));
            ShouChong.Item.Add(Node(tier, "Item").transform);
            GameObject button = Node(tier, "LQButton");
            button.AddComponent<Collider>();
            ShouChong.LQButton.Add(button);
            ShouChong.LQButtonBG.Add(Add<UISprite>(button.transform, "Background"));
            ShouChong.YiLingQu.Add(Add<UISprite>(tier, "YiLingQu").gameObject);
        }
        ShouChong.SelectedEffect = Add<UISprite>(ShouChong.transform, "Selected");

        TeHui = Add<TeHui>(Root.transform, "TeHui");
        TeHui.Nv = Add<UITexture>(TeHui.transform, "Nv");
        TeHui.Coast = Add<UILabel>(TeHui.transform, "Coast");
        TeHui.Coast.transform.localPosition = new Vector3(100, 154, 0);
        TeHui.YuanBao = Add<UISprite>(TeHui.transform, "YuanBao").transform;
        TeHui.ItemPrefab = item.gameObject;
        // ItemTran is the grid's own transform, so items placed under ItemTran are the grid's
        // cells.
        TeHui.mGrid = Add<UIGrid>(TeHui.transform, "ItemTran");
        TeHui.ItemTran = TeHui.mGrid.transform;
        // The selection sprite is a child of the grid, so UIGrid.Reposition places it as a cell
        // whenever it is active.
        TeHui.SelectedEffect = Add<UISprite>(TeHui.ItemTran, "5_Selected");
        TeHui.LQButton = Node(TeHui.transform, "LQButton");
        TeHui.YiLingQu = Add<UISprite>(TeHui.transform, "YiLingQu").gameObject;
        TeHui.SZButtonBG = Add<UISprite>(Node(TeHui.transform, "SZButton").transform, "Background");
        TeHui.SJButtonBG = Add<UISprite>(Node(TeHui.transform, "SJButton").transform, "Background");
        TeHui.SYButtonBG = Add<UISprite>(Node(TeHui.transform, "SYButton").transform, "Background");
        TeHui.BSButtonBG = Add<UISprite>(Node(TeHui.transform, "BSButton").transform, "Background");
        TeHui.mType = Add<UISprite>(TeHui.transform, "Type");
        TeHui.mType.atlas = Atlas(200, 60, "shenzhuang", "shenju", "shenyi", "baoshi");
        TeHui.Item_Shader = shader;
        TeHui._UIMsgReceive = Receive;

        // One frame of 1/30 second runs before the constructor returns, so every component has had
        // a frame before the first command.
        PlayerLoop.Frame(1f / 30);
    }

    /// <summary>
    /// Runs frames, about 30 a second, for seconds, or until until() is true. Returns whether it
    /// was.
    /// </summary>
    public bool Run(float seconds, Func<bool> until = null)
    {
        // A do-while loop runs at least one frame, even when seconds is zero or less.
        Stopwatch watch = Stopwatch.StartNew();
        do
        {
            Thread.Sleep(1000 / 30);
            // Each frame advances by a fixed 1/30 second, not by the time actually measured.
            PlayerLoop.Frame(1f / 30);
            if (until != null && until())
            {
                return true;
            }
        }
        while (watch.Elapsed.TotalSeconds < seconds);
        // With no condition, the timeout is success. With a condition, reaching here means it
        // never held, so the result is false.
        return until == null;
    }

    /// <summary>
    /// The object's tree: names, active flags, positions, label texts, sprite names and textures.
    /// </summary>
    public static string Show(Transform t, int depth = 0)
    {
        // Each level of depth indents by two spaces.
        StringBuilder line = new StringBuilder(new string(' ', 2 * depth) + t.name);
        line.Append(t.gameObject.activeSelf ? string.Empty : " (off)").Append(" pos ").Append(t.localPosition);
        // The printed forms are compared, so scale is shown only when it prints differently from
        // (1,1,1).
        if (t.localScale.ToString() != Vector3.one.ToString())
        {
            line.Append(" scale ").Append(t.localScale);
        }
        // eulerAngles is the world rotation, so a rotated parent also shows on its children.
        if (t.eulerAngles.ToString() != new Vector3().ToString())
        {
            line.Append(" rot ").Append(t.eulerAngles);
        }
        UILabel label = t.gameObject.GetComponent<UILabel>();
        UISprite sprite = t.gameObject.GetComponent<UISprite>();
        UITexture texture = t.gameObject.GetComponent<UITexture>();
        Collider collider = t.gameObject.GetComponent<Collider>();
        if (label != null)
        {
            line.Append(" label \"").Append(label.text).Append('"');
        }
        if (sprite != null)
        {
            line.Append(" sprite \"").Append(sprite.spriteName).Append('"');
        }
        if (texture != null && texture.mainTexture != null)
        {
            line.Append(" texture ").Append(texture.mainTexture.width).Append('x').Append(texture.mainTexture.height);
        }
        if (texture != null && texture.material != null)
        {
            // The instance id shows which textures share one Material object.
            line.Append(" material #").Append(texture.material.GetInstanceID()).Append(" of ").Append(texture.material.mainTexture.width).Append('x').Append(texture.material.mainTexture.height);
        }
        UIWidget widget = t.gameObject.GetComponent<UIWidget>();
        // Size is left out when width and height are both zero, for example on a sprite that was
        // never made pixel-perfect.
        if (widget != null && widget.width + widget.height > 0)
        {
            line.Append(" size ").Append(widget.width).Append('x').Append(widget.height);
        }
        if (collider != null)
        {
            line.Append(collider.enabled ? " collider on" : " collider off");
        }
        line.AppendLine();
        // Children are printed depth-first in their sibling order.
        foreach (Transform child in t)
        {
            line.Append(Show(child, depth + 1));
        }
        return line.ToString();
    }

    public void Dispose()
    {
        // The tree is destroyed before the server closes its connections and before the cache
        // folder is deleted.
        UnityEngine.Object.DestroyImmediate(Root);
        Server.Dispose();
        Directory.Delete(CachePath, true);
    }

    private static GameObject Node(Transform parent, string name)
    {
        GameObject obj = new GameObject(name);
        obj.transform.parent = parent;
        return obj;
    }

    private static T Add<T>(Transform parent, string name) where T : Component, new()
    {
        return Node(parent, name).AddComponent<T>();
    }

    /// <summary>
    /// An atlas whose sprites are all width × height.
    /// </summary>
    private static UIAtlas Atlas(int width, int height, params string[] names)
    {
        UIAtlas atlas = new UIAtlas();
        foreach (string name in names)
        {
            // A repeated name overwrites the earlier entry, and all sprites get the same size.
            atlas.sprites[name] = (width, height);
        }
        return atlas;
    }
}
