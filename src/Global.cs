using UnityEngine;

/// <summary>
/// The game's shared state that the panels reach, and its texture and sound helpers.
/// </summary>
public static class Global
{
    public static InterClient mInterClient;
    public static NetLoad netload;
    /// <summary>
    /// The GameObject of the shared UI receiver (UIMsgReceive), which also holds the button sound.
    /// </summary>
    public static GameObject mUIReceive;
    public static TextureFormat TextureFormatMode = TextureFormat.RGBA32;

    /// <summary>
    /// Loads the TextAsset at path from Resources as a texture.
    /// </summary>
    public static Texture2D TextAssetToTexture(string path)
    {
        TextAsset asset = Resources.Load(path) as TextAsset;
        return byte2texture(asset.bytes);
    }

    /// <summary>
    /// A texture from PNG bytes, or null when they are no image.
    /// </summary>
    public static Texture2D byte2texture(byte[] data)
    {
        Texture2D tex = new Texture2D(4, 4, TextureFormatMode, false);
        if (tex.LoadImage(data))
        {
            return tex;
        }
        return null;
    }

    public static void OpenCloseSound()
    {
        mUIReceive.GetComponent<AudioSource>().Play();
    }
}
