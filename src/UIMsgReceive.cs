using UnityEngine;

/// <summary>
/// The shared UI receiver. On the main thread it hands on the server's panel replies and the
/// download notices, and it holds what the panels share.
/// </summary>
public class UIMsgReceive : MonoBehaviour
{
    /// <summary>
    /// Seconds between the frames of the selection effect.
    /// </summary>
    public float SelectedEffectTime;
    public UIAtlas SelectedEffect;
    public UIAtlas Res_ItemEffect;
    /// <summary>
    /// Loading indicator.
    /// </summary>
    public GameObject JiaZai;
    public ItemTipPanel itemTipPanel;
    /// <summary>
    /// The recharge panel.
    /// </summary>
    public GameObject ChongZhi;

    void Update()
    {
        string[] reply;
        while (Global.mInterClient.mUIMsg.TryDequeue(out reply))
        {
            SendTo(reply[0], reply[1], reply[2]);
        }
        InterSource.Msgparam param;
        while (Global.netload.mFinished.TryDequeue(out param))
        {
            uiToui(param);
        }
    }

    public void uiToui(InterSource.Msgparam param)
    {
        switch (param.msgType)
        {
            case 1048:
                SendTo("ShouChong", "Update_Icon", param.msgStr);
                break;
            case 4150:
                SendTo("TeHui", "Update_RoleIcon", param.msgStr);
                break;
            case 5890:
                ChongZhi.SetActive(true);
                break;
        }
    }

    private void SendTo(string objectName, string method, string msg)
    {
        GameObject obj = GameObject.Find(objectName);
        // A panel that is not open gets nothing.
        if (obj != null)
        {
            obj.SendMessage(method, msg);
        }
    }
}
