using UnityEngine;

/// <summary>
/// The item tip. It opens for an item type, and a click shuts it together with mTargetTip.
/// </summary>
public class ItemTipPanel : MonoBehaviour
{
    /// <summary>
    /// Shows the type id of the item that the tip is open for.
    /// </summary>
    public UILabel TypeID;
    /// <summary>
    /// Hidden together with the tip, such as a panel's selection effect.
    /// </summary>
    public GameObject mTargetTip;

    /// <summary>
    /// Opens the tip for the item type typeid. The other arguments are not used by this tip.
    /// </summary>
    public void Init(object item, int typeid, string msg, bool showName, bool showDesp, int pos)
    {
        TypeID.text = typeid.ToString();
        gameObject.SetActive(true);
    }

    void OnClick()
    {
        gameObject.SetActive(false);
        mTargetTip.SetActive(false);
    }
}
