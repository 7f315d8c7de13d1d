using UnityEngine;

/// <summary>
/// A reward item on the item prefab: its icon, count and quality frame effect. A click is sent to
/// the panel as Item_Click.
/// </summary>
public class SevenDayItem : MonoBehaviour
{
    public UILabel Num;
    public UISprite ItemEffect;
    public UITexture ItemTex;
    /// <summary>
    /// The item's type id.
    /// </summary>
    public int Pos;
    public bool OpenEffect;
    public bool StartLoading;
    /// <summary>
    /// Frame of the quality frame effect, cycling 0..3.
    /// </summary>
    public int mEffectID;
    /// <summary>
    /// Sprite name prefix of the frame effect. Empty shows no effect.
    /// </summary>
    public string EffectColor = string.Empty;
    private GameObject mTarget;

    public void init(GameObject target)
    {
        mTarget = target;
    }

    void OnClick()
    {
        mTarget.SendMessage("Item_Click", gameObject);
    }

    void Update()
    {
        //物品框颜色特效//
        bool show = OpenEffect && StartLoading && !string.IsNullOrEmpty(EffectColor);
        ItemEffect.gameObject.SetActive(show);
        if (show)
        {
            ItemEffect.spriteName = EffectColor + mEffectID;
            mEffectID = (mEffectID + 1) % 4;
        }
    }
}
