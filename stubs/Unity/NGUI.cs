// Small working replacement for the NGUI widgets that src/ uses, not NGUI itself: sizes, sprite
// and texture settings, and a grid that places its children.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public enum Pivot
    {
        TopLeft,
        Center
    }

    public int width;
    public int height;

    public virtual void MakePixelPerfect()
    {
    }
}

public class UILabel : UIWidget
{
    /// <summary>
    /// Every character is measured at this width.
    /// </summary>
    public const int GlyphWidth = 12;
    private string mText = string.Empty;

    public string text
    {
        get { return mText; }
        set
        {
            mText = value;
            width = value.Length * GlyphWidth;
        }
    }
}

/// <summary>
/// The sprites of an atlas: name to size in pixels.
/// </summary>
public class UIAtlas : UnityEngine.Object
{
    public Dictionary<string, (int width, int height)> sprites = new Dictionary<string, (int width, int height)>();
}

public class UISprite : UIWidget
{
    public UIAtlas atlas;
    public string spriteName = string.Empty;

    public override void MakePixelPerfect()
    {
        (int width, int height) size;
        if (atlas != null && atlas.sprites.TryGetValue(spriteName, out size))
        {
            width = size.width;
            height = size.height;
        }
    }
}

public class UITexture : UIWidget
{
    public Texture mainTexture;
    public Material material;

    public override void MakePixelPerfect()
    {
        if (mainTexture != null)
        {
            width = mainTexture.width;
            height = mainTexture.height;
        }
    }
}

public class UIGrid : MonoBehaviour
{
    public enum Arrangement
    {
        Horizontal
    }

    public enum Sorting
    {
        Custom
    }

    public Arrangement arrangement;
    public float cellWidth;
    public float cellHeight;
    public int maxPerLine;
    public Sorting sorting;
    public UIWidget.Pivot pivot;
    public bool animateSmoothly;
    public bool keepWithinPanel;

    /// <summary>
    /// Places the active children in their order, maxPerLine to a row, cellWidth and cellHeight
    /// apart; for Pivot.Center the block is centred on the grid.
    /// </summary>
    public void Reposition()
    {
        List<Transform> cells = transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).ToList();
        int rows = (cells.Count + maxPerLine - 1) / maxPerLine;
        int columns = Math.Min(cells.Count, maxPerLine);
        for (int i = 0; i < cells.Count; i++)
        {
            float x = i % maxPerLine * cellWidth;
            float y = -(i / maxPerLine) * cellHeight;
            if (pivot == UIWidget.Pivot.Center)
            {
                x -= (columns - 1) * cellWidth / 2;
                y += (rows - 1) * cellHeight / 2;
            }
            cells[i].localPosition = new Vector3(x, y, cells[i].localPosition.z);
        }
    }
}
