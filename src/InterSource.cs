public class InterSource
{
    /// <summary>
    /// A message for UIMsgReceive.uiToui. A download notice carries the downloaded path in msgStr.
    /// </summary>
    public class Msgparam
    {
        public int msgType;
        public string msgStr;
    }
}
