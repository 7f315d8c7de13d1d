/*
 * Shows one of four pages chosen by a panel state, with a text label, a grid of item icons and a
 * single claim button. GetTeHuiDate parses a server string, marks the selected page tab, rebuilds
 * the icons through CreatItems and stores the claim key in BTMSG. Tab clicks request another page,
 * and LQ_Click sends BTMSG. Icons whose item definition is missing are requested and retried every
 * half second by UpdataInterDef and RefreshItemDef. Before each rebuild, ClearItems stops those
 * retries and frees the shared material cache.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using InterMsg;

public class TeHui : MonoBehaviour {

    public UITexture Nv;
    public UILabel Coast;
    public Transform YuanBao;
    public GameObject ItemPrefab;
    public Transform ItemTran;

    public GameObject LQButton;
    public GameObject YiLingQu;

    /// <summary>
    /// Current page, 0 to 3, read from the server string; it is -1 until the first GetTeHuiDate.
    /// Clicks on the tab for this page are ignored, and LingQuResult compares against it.
    /// </summary>
    public int mPanelState = -1;

    public UISprite SZButtonBG;
    public UISprite SJButtonBG;
    public UISprite SYButtonBG;
    public UISprite BSButtonBG;
    public UISprite mType;

    public UIGrid mGrid;

    /// <summary>
    /// Claim key from the third ';' field, where the text NONE means nothing is claimable. It stays
    /// empty until the first GetTeHuiDate, which is what LQ_Click checks for.
    /// </summary>
    private string BTMSG = string.Empty;

    public UISprite SelectedEffect;

    public Shader Item_Shader;
    public UIMsgReceive _UIMsgReceive;

    private float mTime = 0;
    private int SelectedState = 1;

    /// <summary>
    /// Icon materials keyed by icon name; ClearItems destroys each material and its texture.
    /// </summary>
    private Dictionary<string, Material> ItemMat = new Dictionary<string, Material>();
    private List<SevenDayItem> Items = new List<SevenDayItem>();
    /// <summary>
    /// Count of non-empty entries in the last item list, including icons still waiting for a
    /// definition; ReGridItem sizes the grid from it.
    /// </summary>
    private int ItemNum;
    public int mFromID = 0;

    void Awake()
    {
        SelectedEffect.gameObject.SetActive(false);
    }

    // Use this for initialization
    void Start()
    {
        Nv.mainTexture = Global.TextAssetToTexture("Women/nv_1");
        Nv.MakePixelPerfect();
        // Rotating 180 degrees about y mirrors the image horizontally before it is moved to x 590,
        // y -40.
        Nv.transform.eulerAngles = new Vector3(0, 180, 0);
        Nv.transform.localPosition = new Vector3(590, -40, 0);
    }

    // Update is called once per frame
    void Update()
    {
        //选中特效的的动画播放//
        if (SelectedEffect.atlas != null)
        {
            // Runs only once GetTeHuiDate has set the atlas. Frames cycle 0001 to 0004, one step
            // per SelectedEffectTime seconds of unscaled time, so pausing game time does not stop
            // it.
            mTime += Time.unscaledDeltaTime;
            if (mTime >= _UIMsgReceive.SelectedEffectTime)
            {
                mTime = 0;
                SelectedState += 1;
                if (SelectedState > 4)
                {
                    SelectedState = 1;
                }
                SelectedEffect.spriteName = "000" + SelectedState;
            }
        }
    }

    public void GetTeHuiDate(string msg)
    {
        // Example before '?': 680_2;1001x5_1002x10_;k1 gives label text 680, page 2, two icons
        // (1001 with count 5, 1002 with count 10, the trailing empty entry skipped) and claim key
        // k1. With fewer than three ';' fields, temp[1] or temp[2] throws.
        string str = msg.Split('?')[0];
        SelectedEffect.atlas = _UIMsgReceive.SelectedEffect;
        string[] temp = str.Split(';');
        Coast.text = temp[0].Split('_')[0];
        // SetYuanBaoPos reads Coast.width 0.01 s later rather than within this call.
        Invoke("SetYuanBaoPos", 0.01f);
        // A field that does not parse leaves mPanelState at 0, TryParse's failure value, so the
        // first tab is shown as selected.
        int.TryParse(temp[0].Split('_')[1], out mPanelState);
        SetLeftButton();
        CreatItems(temp[1]);
        BTMSG = temp[2];
        // NONE shows YiLingQu in place of the button; any other key shows the button.
        if (BTMSG == "NONE")
        {
            LQButton.SetActive(false);
            YiLingQu.SetActive(true);
        }
        else
        {
            YiLingQu.SetActive(false);
            LQButton.SetActive(true);
        }
        // Hides JiaZai, which each tab click turns on before sending its request.
        _UIMsgReceive.JiaZai.SetActive(false);
    }

    /// <summary>
    /// Hides the button only when the number before '?' equals the current page. An unparsable
    /// value becomes 0 and so matches page 0.
    /// </summary>
    public void LingQuResult(string msg)
    {
        string str = msg.Split('?')[0];
        int num = -1;
        int.TryParse(str, out num);
        if (mPanelState == num)
        {
            LQButton.SetActive(false);
            YiLingQu.SetActive(true);
        }
    }

    /// <summary>
    /// Tab for page 0: ignored while that page is shown, otherwise it shows JiaZai and requests
    /// shenzhuang. The other three tabs follow the same rule for pages 1 to 3.
    /// </summary>
    public void SZ_Click()
    {
        if (mPanelState == 0)
        {
            return;
        }
        _UIMsgReceive.JiaZai.SetActive(true);
        Global.mInterClient.IconTalk("tehui", string.Empty, "shenzhuang");
    }

    public void SJ_Click()
    {
        if (mPanelState == 1)
        {
            return;
        }
        _UIMsgReceive.JiaZai.SetActive(true);
        Global.mInterClient.IconTalk("tehui", string.Empty, "shenju");
    }

    public void SY_Click()
    {
        if (mPanelState == 2)
        {
            return;
        }
        _UIMsgReceive.JiaZai.SetActive(true);
        Global.mInterClient.IconTalk("tehui", string.Empty, "shenyi");
    }

    public void BS_Click()
    {
        if (mPanelState == 3)
        {
            return;
        }
        _UIMsgReceive.JiaZai.SetActive(true);
        Global.mInterClient.IconTalk("tehui", string.Empty, "baoshi");
    }

    public void LQ_Click()
    {
        // The empty check guards the state before any data has arrived. NONE passes it, but
        // GetTeHuiDate hides the button in that case.
        if (!string.IsNullOrEmpty(BTMSG))
        {
            Global.mInterClient.IconTalk("tehui", string.Empty, BTMSG);
        }
    }

    /// <summary>
    /// Marks the current page's tab with annius_a and the rest with annius_b, and sets the page
    /// title sprite. A state outside 0 to 3 leaves every sprite as it was, though MakePixelPerfect
    /// still runs.
    /// </summary>
    private void SetLeftButton()
    {
        switch (mPanelState)
        {
            case 0:
                mType.spriteName = "shenzhuang";
                SZButtonBG.spriteName = "annius_a";
                SJButtonBG.spriteName = "annius_b";
                SYButtonBG.spriteName = "annius_b";
                BSButtonBG.spriteName = "annius_b";
                break;
            case 1:
                mType.spriteName = "shenju";
                SZButtonBG.spriteName = "annius_b";
                SJButtonBG.spriteName = "annius_a";
                SYButtonBG.spriteName = "annius_b";
                BSButtonBG.spriteName = "annius_b";
                break;
            case 2:
                mType.spriteName = "shenyi";
                SZButtonBG.spriteName = "annius_b";
                SJButtonBG.spriteName = "annius_b";
                SYButtonBG.spriteName = "annius_a";
                BSButtonBG.spriteName = "annius_b";
                break;
            case 3:
                mType.spriteName = "baoshi";
                SZButtonBG.spriteName = "annius_b";
                SJButtonBG.spriteName = "annius_b";
                SYButtonBG.spriteName = "annius_b";
                BSButtonBG.spriteName = "annius_a";
                break;
        }
        mType.MakePixelPerfect();
    }

    private void SetYuanBaoPos()
    {
        // x is the label's x plus its width plus 7, so x 100 and width 60 give 167; y is fixed at
        // 154.
        YuanBao.localPosition = new Vector3(Coast.transform.localPosition.x + Coast.width + 7f, 154f, 0);
    }

    private void ClearItems()
    {
        // Retries still waiting would set up items that are destroyed here.
        StopCoroutine("UpdataInterDef");
        // Each cached material owns a texture created from downloaded bytes, so both are destroyed
        // before the cache is cleared.
        foreach (Material mat in ItemMat.Values)
        {
            Destroy(mat.mainTexture);
            Destroy(mat);
        }
        ItemMat.Clear();
        Items.Clear();
        // Destroy takes effect at the end of the frame, so children can be removed while
        // iterating. The child named 5_Selected is kept, and Item_Click parents SelectedEffect
        // under the icons' parent.
        foreach (Transform tran in ItemTran)
        {
            if (tran.name != "5_Selected")
            {
                Destroy(tran.gameObject);
            }
        }
    }

    private void CreatItems(string msg)
    {
        // ClearItems runs first, so every call replaces the previous icons rather than adding to
        // them.
        ClearItems();
        // Entries are separated by '_'; empty ones, such as the one after a trailing '_', are
        // skipped.
        string[] itemstr = msg.Split('_');
        ItemNum = 0;
        for (int i = 0; i < itemstr.Length; i++)
        {
            if (!string.IsNullOrEmpty(itemstr[i]))
            {
                ItemNum += 1;
                GameObject mItem = (GameObject)Instantiate(ItemPrefab);
                mItem.transform.parent = ItemTran;
                mItem.transform.localScale = Vector3.one;
                // The start position is provisional; ReGridItem repositions all children through
                // the grid.
                mItem.transform.localPosition = Vector3.one;
                SevenDayItem mSevenDayItem = mItem.GetComponent<SevenDayItem>();
                mSevenDayItem.init(this.gameObject);

                int typeid = 0;
                int Number = 0;
                // Each entry must contain an 'x': 1001x5 gives type id 1001 and count 5. Without
                // an 'x', index 1 throws; non-numeric parts parse to 0.
                int.TryParse(itemstr[i].Split('x')[0], out typeid);
                int.TryParse(itemstr[i].Split('x')[1], out Number);
                mSevenDayItem.Num.text = Number.ToString();

                bool have = false;
                // The description table stays locked for the lookup and for the request in the
                // miss case.
                lock (Global.mInterClient.mItemDesp2)
                {
                    if (Global.mInterClient.mItemDesp2.ContainsKey(typeid))
                    {
                        have = true;
                        mSevenDayItem.Pos = typeid;
                        Items.Add(mSevenDayItem);

                        Texture2D tex = null;

                        string pic = ToolsID2String.tran(Global.mInterClient.mItemDesp2[typeid].mIconID);

                        //物品框颜色特效
                        mSevenDayItem.ItemEffect.atlas = _UIMsgReceive.Res_ItemEffect;
                        mSevenDayItem.OpenEffect = true;
                        mSevenDayItem.StartLoading = true;
                        // Quality 1 to 5 picks a color name when its DisplayMap flag is on,
                        // otherwise an empty name. Other qualities turn the effect off.
                        switch (Global.mInterClient.mItemDesp2[typeid].mQuality)
                        {
                            case 1:
                                if (DisplayMap.mBlueEffectFlag)
                                {
                                    mSevenDayItem.EffectColor = "Blue";
                                }
                                else
                                {
                                    mSevenDayItem.EffectColor = "";
                                }
                                break;
                            case 2:
                                if (DisplayMap.mPurpleEffectFlag)
                                {
                                    mSevenDayItem.EffectColor = "Purple";
                                }
                                else
                                {
                                    mSevenDayItem.EffectColor = "";
                                }
                                break;
                            case 3:
                                if (DisplayMap.mGoldenEffectFlag)
                                {
                                    mSevenDayItem.EffectColor = "Yellow";
                                }
                                else
                                {
                                    mSevenDayItem.EffectColor = "";
                                }
                                break;
                            case 4:
                                if (DisplayMap.mOrangeEffectFlag)
                                {
                                    mSevenDayItem.EffectColor = "Orange";
                                }
                                else
                                {
                                    mSevenDayItem.EffectColor = "";
                                }
                                break;
                            case 5:
                                if (DisplayMap.mRedEffectFlag)
                                {
                                    mSevenDayItem.EffectColor = "Red";
                                }
                                else
                                {
                                    mSevenDayItem.EffectColor = "";
                                }
                                break;
                            default:
                                mSevenDayItem.OpenEffect = false;
                                break;
                        }

                        String str1 = "data/i/" + pic + ".png";
                        byte[] Mydata = Global.netload.LoadData(str1, 4150);
                        // A null result leaves the icon's material unset until Update_RoleIcon is
                        // called with this same path.
                        if (Mydata != null)
                        {
                            tex = Global.byte2texture(Mydata);
                            if (tex != null)
                            {
                                // A cached material for this picture is reused and the new texture
                                // destroyed; otherwise a new material wraps the texture and is
                                // cached under pic.
                                if (ItemMat.ContainsKey(pic))
                                {
                                    mSevenDayItem.ItemTex.material = ItemMat[pic];
                                    Destroy(tex);
                                }
                                else
                                {
                                    Material mat = new Material(Item_Shader);
                                    mat.mainTexture = tex;
                                    mSevenDayItem.ItemTex.material = mat;

                                    ItemMat[pic] = mat;
                                }
                                tex = null;
                            }
                            Mydata = null;
                        }
                    }
                    if (!have)
                    {
                        // Requests the missing definition, then retries after half a second. The
                        // icon is not in Items yet, so Update_RoleIcon skips it until
                        // RefreshItemDef adds it.
                        Global.mInterClient.GetItemDesp(typeid, string.Empty);
                        Dictionary<string, object> param = new Dictionary<string, object>();
                        param.Add("typeid", typeid);
                        param.Add("mItem", mSevenDayItem);
                        StartCoroutine("UpdataInterDef", param);
                    }
                }
            }
        }
        // Layout is deferred 0.01 s, until after the icons created here exist.
        Invoke("ReGridItem", 0.01f);
    }

    /// <summary>
    /// Lays the icons out six per row, 120 units apart. The row count is ItemNum / 6 rounded up,
    /// and cellHeight is 110 per row beyond the first: 8 items give 2 rows and 110, 6 items give 1
    /// row and 0, 13 items give 3 rows and 220.
    /// </summary>
    private void ReGridItem()
    {
        mGrid.arrangement = UIGrid.Arrangement.Horizontal;
        mGrid.cellWidth = 120;
        int row = 0;
        if (ItemNum % 6 == 0)
        {
            row = ItemNum / 6;
        }
        else
        {
            row = ItemNum / 6 + 1;
        }
        mGrid.cellHeight = 110f * (row - 1);
        mGrid.maxPerLine = 6;
        mGrid.sorting = UIGrid.Sorting.Custom; 
        mGrid.pivot = UIWidget.Pivot.Center; 
        mGrid.animateSmoothly = false;
        mGrid.keepWithinPanel = false;
        mGrid.Reposition();
    }

	/// <summary>
	/// Opens the tip panel for the clicked icon's type id and puts the selection frame at the
	/// icon's own parent, scale and position.
	/// </summary>
	void Item_Click (GameObject obj)
	{
        SevenDayItem item = obj.GetComponent<SevenDayItem>();

        _UIMsgReceive.itemTipPanel.Init(null, item.Pos, "", true, true, -1);
        _UIMsgReceive.itemTipPanel.mTargetTip = SelectedEffect.gameObject;
        SelectedEffect.gameObject.transform.parent = obj.transform.parent;
        SelectedEffect.gameObject.transform.localScale = new Vector3(obj.transform.localScale.x, obj.transform.localScale.y, obj.transform.localScale.z);
        SelectedEffect.gameObject.transform.localPosition = new Vector3(obj.transform.localPosition.x, obj.transform.localPosition.y, obj.transform.localPosition.z);
        SelectedEffect.gameObject.SetActive(true);
	}

    public void ButtonSound()
    {
        Global.OpenCloseSound();
    }

    /// <summary>
    /// Reloads the icon of each set-up item whose data/i/&lt;icon&gt;.png path equals url, sharing
    /// materials through ItemMat. Items still retrying are not in Items and are skipped.
    /// </summary>
    public void Update_RoleIcon(string url)
    {
        Texture2D t2d = null;
        byte[] mydata;
        string pic;

        for (int i = 0; i < Items.Count; i++)
        {
            lock (Global.mInterClient.mItemDesp2)
            {
                // Each entry of Items was added only after its Pos was found in this table, which
                // the direct index relies on.
                InterItemDef def = Global.mInterClient.mItemDesp2[Items[i].Pos];
                pic = ToolsID2String.tran(def.mIconID);
                string str1 = "data/i/" + pic + ".png";
                if (url == str1)
                {
                    mydata = Global.netload.LoadData(str1, 4150);
                    if (mydata != null)
                    {
                        t2d = Global.byte2texture(mydata);
                        if (t2d != null)
                        {
                            if (ItemMat.ContainsKey(pic))
                            {
                                Items[i].ItemTex.material = ItemMat[pic];
                                Destroy(t2d);
                            }
                            else
                            {
                                Material mat = new Material(Item_Shader);
                                mat.mainTexture = t2d;
                                Items[i].ItemTex.material = mat;

                                ItemMat[pic] = mat;
                            }
                            t2d = null;
                        }
                        mydata = null;
                    }
                }
            }
        }
    }

    private IEnumerator UpdataInterDef(object param)
    {
        // Waits 0.5 s of scaled game time before retrying; ClearItems stops all pending waits by
        // this coroutine name.
        yield return new WaitForSeconds(0.5f);

        this.RefreshItemDef(param);
    }

    /// <summary>
    /// Retries one icon. If its definition is present, the icon gets its effect and texture and a
    /// place in Items. If not, another UpdataInterDef starts, so the check repeats every 0.5 s with
    /// no new request until the definition arrives or ClearItems stops it.
    /// </summary>
    private void RefreshItemDef(object tmp)
    {
        Dictionary<string, object> param = (Dictionary<string, object>)tmp;
        int mtypeid = (int)param["typeid"];
        SevenDayItem Item = (SevenDayItem)param["mItem"];

        bool have = false;
        lock (Global.mInterClient.mItemDesp2)
        {
            if (Global.mInterClient.mItemDesp2.ContainsKey(mtypeid))
            {
                have = true;
                Item.Pos = mtypeid;
                Items.Add(Item);

                Texture2D tex = null;

                string pic = ToolsID2String.tran(Global.mInterClient.mItemDesp2[mtypeid].mIconID);

                //物品框颜色特效
                Item.ItemEffect.atlas = _UIMsgReceive.Res_ItemEffect;
                Item.OpenEffect = true;
                Item.StartLoading = true;
                switch (Global.mInterClient.mItemDesp2[mtypeid].mQuality)
                {
                    case 1:
                        if (DisplayMap.mBlueEffectFlag)
                        {
                            Item.EffectColor = "Blue";
                        }
                        else
                        {
                            Item.EffectColor = "";
                        }
                        break;
                    case 2:
                        if (DisplayMap.mPurpleEffectFlag)
                        {
                            Item.EffectColor = "Purple";
                        }
                        else
                        {
                            Item.EffectColor = "";
                        }
                        break;
                    case 3:
                        if (DisplayMap.mGoldenEffectFlag)
                        {
                            Item.EffectColor = "Yellow";
                        }
                        else
                        {
                            Item.EffectColor = "";
                        }
                        break;
                    case 4:
                        if (DisplayMap.mOrangeEffectFlag)
                        {
                            Item.EffectColor = "Orange";
                        }
                        else
                        {
                            Item.EffectColor = "";
                        }
                        break;
                    case 5:
                        if (DisplayMap.mRedEffectFlag)
                        {
                            Item.EffectColor = "Red";
                        }
                        else
                        {
                            Item.EffectColor = "";
                        }
                        break;
                    default:
                        Item.OpenEffect = false;
                        break;
                }
                String str1 = "data/i/" + pic + ".png";
                byte[] Mydata = Global.netload.LoadData(str1, 4150);
                if (Mydata != null)
                {
                    tex = Global.byte2texture(Mydata);
                    if (tex != null)
                    {
                        // The same material cache as CreatItems, so a retried icon reuses a
                        // material already made for its picture.
                        if (ItemMat.ContainsKey(pic))
                        {
                            Item.ItemTex.material = ItemMat[pic];
                            Destroy(tex);
                        }
                        else
                        {
                            Material mat = new Material(Item_Shader);
                            mat.mainTexture = tex;
                            Item.ItemTex.material = mat;

                            ItemMat[pic] = mat;
                        }
                        tex = null;
                    }
                    Mydata = null;
                }
            }

            if (!have)
            {
                Dictionary<string, object> param2 = new Dictionary<string, object>();
                param2.Add("typeid", mtypeid);
                param2.Add("mItem", Item);
                StartCoroutine("UpdataInterDef", param2);
            }
        }
    }
}
