public static class ToolsID2String
{
    /// <summary>
    /// The icon file name for an icon id: its decimal digits.
    /// </summary>
    public static string tran(int id)
    {
        return id.ToString();
    }
}
