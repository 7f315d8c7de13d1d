/*
 * Fills a three-tier reward panel from a server string and tracks which tiers can still be
 * claimed. Init splits the string into tiers, sets each tier's label and button state, stores each
 * tier's key in ButtonMsg, and spawns one icon per bracketed entry. Icons whose item definition is
 * not yet in Global.mInterClient.mItemDesp2 are requested and then retried every half second by
 * UpdataInterDef and RefreshItemDef. Items and the ItemMat material cache are shared by those
 * paths and by Update_Icon, so icons with the same picture share one material. SetState and
 * LQ1-LQ3 read ButtonMsg by index, so they rely on Init having stored three keys.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using InterMsg;

public class ShouChong : MonoBehaviour {

    public UITexture Nv;
    /// <summary>
    /// Value labels, one per tier, indexed like LQButton, YiLingQu, LQButtonBG and Item; Init
    /// writes tier i into index i, so each list needs at least as many entries as tiers parsed.
    /// </summary>
    public List<UILabel> JiaZhi = new List<UILabel>();
    public GameObject ItemPrefab;
    public List<GameObject> LQButton = new List<GameObject>();
    public List<GameObject> YiLingQu = new List<GameObject>();
    public List<UISprite> LQButtonBG = new List<UISprite>();

    /// <summary>
    /// Parents for the spawned icons, one per tier; the icons of tier i are placed under Item[i],
    /// 150 units apart.
    /// </summary>
    public List<Transform> Item = new List<Transform>();

    public UIMsgReceive _UIMsgReceive;
    public Shader Item_Shader;

    /// <summary>
    /// Icons whose definition was found, with Pos set to their type id; Update_Icon walks only
    /// these.
    /// </summary>
    private List<SevenDayItem> Items = new List<SevenDayItem>();
    /// <summary>
    /// Materials keyed by icon name, so icons with the same picture share one material and its
    /// texture.
    /// </summary>
    private Dictionary<string, Material> ItemMat = new Dictionary<string, Material>();

    public UISprite SelectedEffect;
    private float mTime = 0;
    /// <summary>
    /// Current frame of the selection animation, cycling 1 to 4; Update turns it into the sprite
    /// names 0001 to 0004.
    /// </summary>
    private int SelectedState = 1;

    /// <summary>
    /// Per-tier keys taken from the third underscore field of each tier header; sent by LQ1-LQ3 and
    /// compared by SetState. Entries are only ever appended, so after a second Init, indexes 0 to 2
    /// still hold the first call's keys.
    /// </summary>
    List<string> ButtonMsg = new List<string>();

    public int mFromID = 0;

    void Awake()
    {
        // The selection frame stays hidden until Item_Click places it over an icon.
        SelectedEffect.gameObject.SetActive(false);
    }

    // Use this for initialization
    void Start()
    {
        Nv.mainTexture = Global.TextAssetToTexture("Women/nv_1");
        Nv.MakePixelPerfect();
        // Every tier starts with both its claim button and YiLingQu hidden, and Init then shows
        // one of them per parsed tier. An Init call that reaches this object before Start runs has
        // its button states hidden again here.
        for (int i = 0; i < 3; i++)
        {
            LQButton[i].SetActive(false);
            YiLingQu[i].SetActive(false);
        }
    }

    // Update is called once per frame
    void Update()
    {
        //选中特效的的动画播放//
        if (SelectedEffect.atlas != null)
        {
            // Unscaled time keeps the animation at real-time speed when game time is scaled or
            // paused.
            mTime += Time.unscaledDeltaTime;
            // Update does nothing until Init assigns the atlas. After that, the frame advances
            // each time SelectedEffectTime seconds pass. From frame 4 it wraps to 1, so the names
            // run 0001, 0002, 0003, 0004, 0001.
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

    /// <summary>
    /// 设置首次充值数据
    /// </summary>
    /// <param name="msg"></param>
    public void Init(string msg)
    {
        // Assigning the atlas is what starts the animation in Update.
        SelectedEffect.atlas = _UIMsgReceive.SelectedEffect;
        // Turns each bracketed entry into a #...# pair. For example, the tier
        // t_100_k1_E_[a_101_2]_[b_102_3] becomes t_100_k1_E#a_101_2##b_102_3#.
        msg = msg.Replace("_[", "#");
        msg = msg.Replace("]", "#");
        // Only the part before the first '?' is used, and tiers are separated by ':'.
        string[] str = msg.Split('?')[0].Split(':');
        for (int i = 0; i < str.Length; i++)
        {
            // A blank tier segment ends parsing, and later tiers stay unset.
            if (str[i] == string.Empty)
            {
                break;
            }
            // The lazy pattern takes each #...# pair in turn. In the example it matches #a_101_2#
            // and #b_102_3#, and removing both leaves the tier header t_100_k1_E.
            Regex regex = new Regex("#(.*?)#");
            MatchCollection mc = regex.Matches(str[i]);
            List<string> iteminfo = new List<string>();
            if (mc.Count > 0)
            {
                foreach (Match m in mc)
                {
                    iteminfo.Add(m.Value);
                    str[i] = str[i].Replace(m.Value, string.Empty);
                }
            }
            // Header fields split by underscore: index 1 goes to the value label, index 2 is the
            // claim key, and index 3 picks the button state. A header with fewer than four fields
            // makes these indexes throw.
            JiaZhi[i].text = str[i].Split('_')[1];
            ButtonMsg.Add(str[i].Split('_')[2]);
            // D shows the button with its collider off and sprite lingqu_b. E shows it clickable
            // with lingqu_a. Any other code hides the button and shows YiLingQu.
            if (str[i].Split('_')[3] == "D")
            {
                YiLingQu[i].SetActive(false);
                LQButton[i].GetComponent<Collider>().enabled = false;
                LQButton[i].SetActive(true);
                LQButtonBG[i].spriteName = "lingqu_b";
            }
            else if (str[i].Split('_')[3] == "E")
            {
                YiLingQu[i].SetActive(false);
                LQButton[i].GetComponent<Collider>().enabled = true;
                LQButton[i].SetActive(true);
                LQButtonBG[i].spriteName = "lingqu_a";
            }
            else
            {
                LQButton[i].SetActive(false);
                YiLingQu[i].SetActive(true);
            }
            // One icon per match, laid out left to right at x = j * 150 (0, 150, 300, ...) under
            // the tier's parent.
            for (int j = 0; j < mc.Count; j++)
            {
                // Stripping the # marks leaves name_typeid_count. For example, a_101_2 gives name
                // a, type id 101 and count label 2.
                iteminfo[j] = iteminfo[j].Replace("#", string.Empty);
                GameObject mItem = (GameObject)Instantiate(ItemPrefab);
                mItem.transform.parent = Item[i].transform;
                mItem.transform.localScale = Vector3.one;
                mItem.transform.localPosition = new Vector3(j * 150, 0, -1);
                SevenDayItem mSevenDayItem = mItem.GetComponent<SevenDayItem>();
                mSevenDayItem.init(this.gameObject);

                mSevenDayItem.name = iteminfo[j].Split('_')[0];
                mSevenDayItem.Num.gameObject.transform.localPosition = new Vector3(mSevenDayItem.Num.gameObject.transform.localPosition.x, mSevenDayItem.Num.gameObject.transform.localPosition.y, -3);
                mSevenDayItem.Num.text = iteminfo[j].Split('_')[2];

                bool have = false;
                // The description table is locked for the lookup, and for the request in the miss
                // case, so other code locking the same dictionary cannot interleave with these
                // steps.
                lock (Global.mInterClient.mItemDesp2)
                {
                    int typeid = -1;
                    // On a parse failure TryParse writes 0, not the initial -1, so a bad id is
                    // looked up and requested as 0.
                    int.TryParse(iteminfo[j].Split('_')[1], out typeid);
                    if (Global.mInterClient.mItemDesp2.ContainsKey(typeid))
                    {
                        have = true;
                        mSevenDayItem.Pos = typeid;
                        // Only icons with a known definition join Items now; the others are added
                        // by RefreshItemDef once their definition appears.
                        Items.Add(mSevenDayItem);

                        Texture2D tex = null;

                        string pic = ToolsID2String.tran(Global.mInterClient.mItemDesp2[typeid].mIconID);
                        //物品框颜色特效
                        mSevenDayItem.ItemEffect.atlas = _UIMsgReceive.Res_ItemEffect;
                        mSevenDayItem.OpenEffect = true;
                        mSevenDayItem.StartLoading = true;
                        // Random.Range with int arguments excludes the upper bound, so the effect
                        // id is 0 to 3.
                        mSevenDayItem.mEffectID = UnityEngine.Random.Range(0, 4);
                        // Qualities 1 to 5 get a color name only when the matching DisplayMap flag
                        // is set, otherwise an empty name. Any other quality turns the effect off.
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
                        // A null result leaves this icon without a material from this call;
                        // Update_Icon sets one if it is later called with this same path.
                        byte[] Mydata = Global.netload.LoadData(str1, 1048);
                        if (Mydata != null)
                        {
                            tex = Global.byte2texture(Mydata);
                            if (tex != null)
                            {
                                // If a material for this picture is already cached, the new
                                // texture is destroyed and the cached material is reused.
                                // Otherwise the texture goes into a new material, which is cached
                                // under pic.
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
                        // Requests the missing definition and schedules RefreshItemDef half a
                        // second later. The type id and the icon travel in one dictionary because
                        // UpdataInterDef takes a single object.
                        Global.mInterClient.GetItemDesp(typeid, string.Empty);

                        Dictionary<string, object> param = new Dictionary<string, object>();
                        param.Add("typeid", typeid);
                        param.Add("mItem", mSevenDayItem);
                        StartCoroutine("UpdataInterDef", param);
                    }
                }
            }
        }

        _UIMsgReceive.JiaZai.SetActive(false);
    }

    /// <summary>
    /// 设置领取状态
    /// </summary>
    /// <param name="msg"></param>
    public void SetState(string msg)
    {
        // Compares the part of msg before '?' with each tier's key. Every tier whose key matches
        // hides its button and shows YiLingQu at scale 158 x 99. ButtonMsg[0] to [2] are read, so
        // Init must have stored three keys.
        if (msg.Split('?')[0] == ButtonMsg[0])
        {
            LQButton[0].SetActive(false);
            YiLingQu[0].transform.localScale = new Vector3(158, 99, 1);
            YiLingQu[0].SetActive(true);
        }
        if (msg.Split('?')[0] == ButtonMsg[1])
        {
            LQButton[1].SetActive(false);
            YiLingQu[1].transform.localScale = new Vector3(158, 99, 1);
            YiLingQu[1].SetActive(true);
        }
        if (msg.Split('?')[0] == ButtonMsg[2])
        {
            LQButton[2].SetActive(false);
            YiLingQu[2].transform.localScale = new Vector3(158, 99, 1);
            YiLingQu[2].SetActive(true);
        }
    }

    /// <summary>
    /// Reloads the icons whose path, built as data/i/&lt;icon&gt;.png from the item's icon id,
    /// equals url, using the same material cache as Init. Icons still waiting in RefreshItemDef are
    /// not in Items and are skipped.
    /// </summary>
    public void Update_Icon(string url)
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
                    mydata = Global.netload.LoadData(str1, 1048);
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
        // WaitForSeconds counts scaled game time, unlike the animation timer in Update.
        yield return new WaitForSeconds(0.5f);

        this.RefreshItemDef(param);
    }

    /// <summary>
    /// Retries one icon. If its definition has arrived, the icon gets its effect and texture as in
    /// Init (name and count were already set there) and is added to Items. If not, another
    /// UpdataInterDef starts, so the check repeats every 0.5 s without sending a new request until
    /// the definition appears.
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
                Item.mEffectID = UnityEngine.Random.Range(0, 4);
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
                byte[] Mydata = Global.netload.LoadData(str1, 1048);
                if (Mydata != null)
                {
                    tex = Global.byte2texture(Mydata);
                    if (tex != null)
                    {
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

    /// <summary>
    /// Plays the button sound, then passes message type 5890 to Global.mUIReceive through Unity's
    /// SendMessage, which calls its uiToui method.
    /// </summary>
    private void CZ()
    {
        PlaySound();
        InterSource.Msgparam param = new InterSource.Msgparam();
        param.msgType = 5890;
        Global.mUIReceive.SendMessage("uiToui", param);
    }

    /// <summary>
    /// Claims tier 1 by sending the first stored key under sclb; LQ2 and LQ3 do the same with keys
    /// 1 and 2.
    /// </summary>
    private void LQ1()
    {
        PlaySound();
        Global.mInterClient.IconTalk("sclb", string.Empty, ButtonMsg[0]);
    }

    private void LQ2()
    {
        PlaySound();
        Global.mInterClient.IconTalk("sclb", string.Empty, ButtonMsg[1]);
    }

    private void LQ3()
    {
        PlaySound();
        Global.mInterClient.IconTalk("sclb", string.Empty, ButtonMsg[2]);
    }

    /// <summary>
    /// Opens the tip panel for the clicked icon's type id and moves the selection frame under the
    /// icon's parent with the icon's scale. The frame is shifted right by 48 units per unit of x
    /// scale, so an icon at x = 150 with scale 1 puts it at x = 198.
    /// </summary>
    void Item_Click(GameObject obj)
    {
        SevenDayItem item = obj.GetComponent<SevenDayItem>();

        _UIMsgReceive.itemTipPanel.Init(null, item.Pos, "", true, true, -1);
        _UIMsgReceive.itemTipPanel.mTargetTip = SelectedEffect.gameObject;
        SelectedEffect.gameObject.transform.parent = obj.transform.parent;
        SelectedEffect.gameObject.transform.localScale = new Vector3(obj.transform.localScale.x, obj.transform.localScale.y, obj.transform.localScale.z);
        SelectedEffect.gameObject.transform.localPosition = new Vector3(obj.transform.localPosition.x + 48 * obj.transform.localScale.x, obj.transform.localPosition.y, obj.transform.localPosition.z);
        SelectedEffect.gameObject.SetActive(true);
    }

    void PlaySound()
    {
        Global.OpenCloseSound();
    }

}
