namespace InterMsg
{
    /// <summary>
    /// An item type's definition, as the server sends it.
    /// </summary>
    public class InterItemDef
    {
        public int mIconID;
        public int mQuality;
    }
}
