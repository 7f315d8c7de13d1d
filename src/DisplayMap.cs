/// <summary>
/// Display settings: which quality colours the item frame effect shows.
/// </summary>
public static class DisplayMap
{
    public static bool mBlueEffectFlag = true;
    public static bool mPurpleEffectFlag = true;
    public static bool mGoldenEffectFlag = true;
    public static bool mOrangeEffectFlag = true;
    public static bool mRedEffectFlag = true;
}
