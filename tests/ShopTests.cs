/*
 * Drives the two shop panels, the first top-up one (ShouChong) and the discount one (TeHui),
 * through the stub engine's frame loop and checks what a player would see. Tests act as the player
 * does: they send messages to behaviours, or put replies into the client's queue. Then they wait
 * with mScene.Run until a condition holds, and assert on widget state, positions and captured
 * console text. Console output is redirected per test, so lines logged by the stub's Debug.Log and
 * AudioSource.Play can be searched. DisplayMap's effect flags are static and survive across tests,
 * so Dispose puts them back on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test builds the example's scene, with its own server stand-in and cache folder.
/// </summary>
public class ShopTests : IDisposable
{
    /// <summary>
    /// Receives every Console write made during the test, including the "play ..." lines from
    /// AudioSource.Play and the server and download lines that the assertions search for.
    /// </summary>
    private StringWriter mOutput = new StringWriter();
    private Scene mScene;

    public ShopTests()
    {
        Console.SetOut(mOutput);
        mScene = new Scene(null);
    }

    public void Dispose()
    {
        mScene.Dispose();
        // One test turns all five static flags off; resetting them here keeps that test from
        // changing the colours that later tests expect.
        DisplayMap.mBlueEffectFlag = DisplayMap.mPurpleEffectFlag = DisplayMap.mGoldenEffectFlag = DisplayMap.mOrangeEffectFlag = DisplayMap.mRedEffectFlag = true;
    }

    private GameObject JiaZai
    {
        // The loading indicator: the helpers treat activeSelf true as waiting for the server.
        get { return mScene.Receive.JiaZai; }
    }

    private string Output()
    {
        // Console's writer is synchronized on itself.
        lock (Console.Out)
        {
            return mOutput.ToString();
        }
    }

    private void Until(Func<bool> done)
    {
        // A false result from Run, meaning the condition never held, fails the test at once.
        Assert.True(mScene.Run(5, done));
    }

    /// <summary>
    /// What the game does to open the first top-up panel; returns its items, tier by tier.
    /// </summary>
    private List<SevenDayItem> OpenShouChong()
    {
        // The indicator is switched on first; if it were already off, the wait below would end
        // before any reply had been handled.
        JiaZai.SetActive(true);
        Global.mInterClient.IconTalk("sclb", string.Empty, string.Empty);
        Until(() => !JiaZai.activeSelf);
        // Item holds one container per tier, and their children are flattened in order. Indexes 0
        // to 2 are the first tier's a1 to a3, 3 and 4 are b1 and b2, and 5 and 6 are c1 and c2.
        return mScene.ShouChong.Item.SelectMany(t => t.Cast<Transform>()).Select(t => t.gameObject.GetComponent<SevenDayItem>()).ToList();
    }

    /// <summary>
    /// Clicks a discount category, which shows the loading indicator, and waits for its items to
    /// be laid out.
    /// </summary>
    private List<SevenDayItem> ShowCategory(string click)
    {
        mScene.TeHui.gameObject.SendMessage(click);
        // The click itself must show the indicator, before any frame runs.
        Assert.True(JiaZai.activeSelf);
        Until(() => !JiaZai.activeSelf);
        mScene.Run(0.1f);
        // Children with no SevenDayItem component are dropped, so only items are returned.
        return mScene.TeHui.ItemTran.Cast<Transform>().Select(t => t.gameObject.GetComponent<SevenDayItem>()).Where(i => i != null).ToList();
    }

    private static string[] Positions(IEnumerable<SevenDayItem> items)
    {
        // Coordinates are joined as "x,y" strings; the expected values are whole numbers, such as
        // "150,0".
        return items.Select(i => i.transform.localPosition.x + "," + i.transform.localPosition.y).ToArray();
    }

    [Fact]
    public void ShouChongOpens()
    {
        ShouChong panel = mScene.ShouChong;
        Assert.False(panel.SelectedEffect.gameObject.activeSelf);
        Assert.Equal(480, panel.Nv.mainTexture.height);
        // The texture's own height and the widget's size are checked separately.
        Assert.Equal(new[] { 300, 480 }, new[] { panel.Nv.width, panel.Nv.height });
        Assert.All(panel.LQButton.Concat(panel.YiLingQu), o => Assert.False(o.activeSelf));
    }

    [Fact]
    public void TiersShownByState()
    {
        List<SevenDayItem> items = OpenShouChong();
        ShouChong panel = mScene.ShouChong;
        Assert.Equal(new[] { "60", "300", "1000" }, panel.JiaZhi.Select(l => l.text));
        // E: clickable button; D: greyed button, collider off; any other: claimed mark.
        Assert.Equal(new[] { true, true, false }, panel.LQButton.Select(b => b.activeSelf));
        Assert.Equal(new[] { false, false, true }, panel.YiLingQu.Select(b => b.activeSelf));
        // Only the two visible buttons are checked; the third tier shows its claimed mark instead.
        Assert.Equal(new[] { true, false }, panel.LQButton.Take(2).Select(b => b.GetComponent<Collider>().enabled));
        Assert.Equal(new[] { "lingqu_a", "lingqu_b" }, panel.LQButtonBG.Take(2).Select(s => s.spriteName));
        Assert.Equal(new[] { "a1", "a2", "a3", "b1", "b2", "c1", "c2" }, items.Select(i => i.name));
        // Items in a tier are laid out 150 apart along x, starting at 0.
        Assert.Equal(new[] { "0,0", "150,0", "300,0" }, Positions(items.Take(3)));
        Assert.Equal(new[] { "5", "1", "2" }, items.Take(3).Select(i => i.Num.text));

        // A tier list that ends with its separator still hides the loading indicator.
        JiaZai.SetActive(true);
        Global.mInterClient.mUIMsg.Enqueue(new[] { "ShouChong", "Init", "1_60_sc1_E_[a1_1001_5]:" });
        Until(() => !JiaZai.activeSelf);
    }

    [Fact]
    public void ItemDefinitionsAndIcons()
    {
        List<SevenDayItem> items = OpenShouChong();
        // The definition is asked for and not there yet: the item is tried again later.
        Assert.Empty(items[0].EffectColor);
        Until(() => items.All(i => i.ItemTex.material != null));
        Assert.Equal(new[] { "Blue", "Purple", "Yellow", "Orange", "Red", "", "Purple" }, items.Select(i => i.EffectColor));
        Assert.False(items[5].OpenEffect);
        // LoadImage in the stub reads these widths from each PNG's header, so a width identifies
        // which icon file was loaded: items 0 and 5 both give 41.
        Assert.Equal(new[] { 41, 42, 43, 44, 45, 41, 42 }, items.Select(i => i.ItemTex.material.mainTexture.width));
        // Items 1001 and 1006 have one icon.
        Assert.Same(items[0].ItemTex.material, items[5].ItemTex.material);

        List<SevenDayItem> bundle = ShowCategory("SY_Click");
        Until(() => bundle[1].ItemTex.material != null);
        Assert.Equal(46, bundle[1].ItemTex.material.mainTexture.width);
        Assert.Equal("Purple", bundle[1].EffectColor);
    }

    [Fact]
    public void ClaimTier()
    {
        OpenShouChong();
        ShouChong panel = mScene.ShouChong;
        panel.gameObject.SendMessage("LQ1");
        // The click sound is logged at once, before the claim reply is handled.
        Assert.Contains("play button", Output());
        Until(() => panel.YiLingQu[0].activeSelf);
        Assert.Contains("server < talk sclb  sc1", Output());
        Assert.False(panel.LQButton[0].activeSelf);
        Assert.Equal("(158, 99, 1)", panel.YiLingQu[0].transform.localScale.ToString());

        // The marks are reset by hand; reopening must restore them from the tier state that the
        // server sends again.
        panel.LQButton[0].SetActive(true);
        panel.YiLingQu[0].SetActive(false);
        OpenShouChong();
        Assert.False(panel.LQButton[0].activeSelf);
        Assert.True(panel.YiLingQu[0].activeSelf);
    }

    [Fact]
    public void GoToRecharge()
    {
        mScene.ShouChong.gameObject.SendMessage("CZ");
        Assert.Contains("play button", Output());
        Assert.True(mScene.Receive.ChongZhi.activeSelf);
    }

    [Fact]
    public void ItemTipAndSelection()
    {
        ItemTipPanel tip = mScene.Receive.itemTipPanel;
        UISprite effect = mScene.ShouChong.SelectedEffect;
        SevenDayItem a2 = OpenShouChong()[1];
        Until(() => a2.StartLoading);
        a2.gameObject.SendMessage("OnClick");
        Assert.True(tip.gameObject.activeSelf);
        Assert.Equal("1002", tip.TypeID.text);
        Assert.True(effect.gameObject.activeSelf);
        Assert.Same(a2.transform.parent, effect.transform.parent);
        // a2 sits at x 150 within its tier, and the selection effect is placed 48 further along.
        Assert.Equal(150 + 48, effect.transform.localPosition.x);
        List<string> frames = new List<string> { effect.spriteName };
        // Each distinct sprite name is recorded as it appears, until six have been seen.
        Until(() =>
        {
            if (effect.spriteName != frames.Last())
            {
                frames.Add(effect.spriteName);
            }
            return frames.Count == 6;
        });
        // The check starts at index 2, so frames[0], the name before the animation ran, is never
        // used as a predecessor. Each frame follows the one before it through a four-step cycle:
        // "0004" parses to 4, and 4 % 4 + 1 gives "0001".
        for (int i = 2; i < frames.Count; i++)
        {
            Assert.Equal("000" + (int.Parse(frames[i - 1]) % 4 + 1), frames[i]);
        }
        tip.gameObject.SendMessage("OnClick");
        Assert.False(tip.gameObject.activeSelf);
        Assert.False(effect.gameObject.activeSelf);

        SevenDayItem bundle = ShowCategory("SZ_Click")[1];
        bundle.gameObject.SendMessage("OnClick");
        Assert.Equal("1002", tip.TypeID.text);
        Assert.True(mScene.TeHui.SelectedEffect.gameObject.activeSelf);
        // In the discount panel the selection effect takes the clicked item's own position.
        Assert.Equal(bundle.transform.localPosition.ToString(), mScene.TeHui.SelectedEffect.transform.localPosition.ToString());
    }

    [Fact]
    public void ItemFrameEffect()
    {
        SevenDayItem a1 = OpenShouChong()[0];
        Until(() => a1.EffectColor == "Blue");
        int first = a1.mEffectID;
        List<string> frames = new List<string>();
        for (int i = 0; i < 5; i++)
        {
            PlayerLoop.Frame(1f / 30);
            frames.Add(a1.ItemEffect.gameObject.activeSelf ? a1.ItemEffect.spriteName : "hidden");
        }
        // Each 1/30 s frame shows the next of four sprites, starting from mEffectID. For a start
        // of 3 the frames are Blue3, Blue0, Blue1, Blue2, Blue3.
        Assert.Equal(Enumerable.Range(first, 5).Select(n => "Blue" + n % 4), frames);
        a1.OpenEffect = false;
        // With OpenEffect off the frame effect is hidden, and an empty colour hides it as well.
        PlayerLoop.Frame(1f / 30);
        Assert.False(a1.ItemEffect.gameObject.activeSelf);
        a1.OpenEffect = true;
        a1.EffectColor = string.Empty;
        PlayerLoop.Frame(1f / 30);
        Assert.False(a1.ItemEffect.gameObject.activeSelf);
    }

    [Fact]
    public void TeHuiOpens()
    {
        TeHui panel = mScene.TeHui;
        Assert.False(panel.SelectedEffect.gameObject.activeSelf);
        Assert.Equal(480, panel.Nv.height);
        Assert.Equal("(0, 180, 0)", panel.Nv.transform.eulerAngles.ToString());
        Assert.Equal("(590, -40, 0)", panel.Nv.transform.localPosition.ToString());
    }

    [Fact]
    public void CategoryShown()
    {
        TeHui panel = mScene.TeHui;
        List<SevenDayItem> items = ShowCategory("SZ_Click");
        Assert.Equal("680", panel.Coast.text);
        Assert.Equal("(143, 154, 0)", panel.YuanBao.localPosition.ToString());
        Assert.Equal("shenzhuang", panel.mType.spriteName);
        Assert.Equal(200, panel.mType.width);
        // The selected category button uses the "_a" sprite and the other three use "_b".
        Assert.Equal(new[] { "annius_a", "annius_b", "annius_b", "annius_b" }, new[] { panel.SZButtonBG, panel.SJButtonBG, panel.SYButtonBG, panel.BSButtonBG }.Select(s => s.spriteName));
        // Three items are centred on 0, 120 apart.
        Assert.Equal(new[] { "-120,0", "0,0", "120,0" }, Positions(items));
        Assert.True(panel.LQButton.activeSelf);
        Assert.False(panel.YiLingQu.activeSelf);

        // Items replaced while their definitions are awaited are not set up later.
        ShowCategory("SJ_Click");
        // Gives the definitions requested for the replaced items time to arrive.
        mScene.Run(1);
        Assert.All(items, i => Assert.False(i.StartLoading));
    }

    [Fact]
    public void ClaimBundle()
    {
        TeHui panel = mScene.TeHui;
        ShowCategory("SZ_Click");
        panel.gameObject.SendMessage("LQ_Click");
        Until(() => panel.YiLingQu.activeSelf);
        Assert.Contains("server < talk tehui  th0", Output());
        Assert.False(panel.LQButton.activeSelf);
    }

    [Fact]
    public void ButtonSound()
    {
        mScene.TeHui.gameObject.SendMessage("ButtonSound");
        Assert.Contains("play button", Output());
    }

    [Fact]
    public void QualityColourIsEmptyWhenItsFlagIsOff()
    {
        DisplayMap.mBlueEffectFlag = DisplayMap.mPurpleEffectFlag = DisplayMap.mGoldenEffectFlag = DisplayMap.mOrangeEffectFlag = DisplayMap.mRedEffectFlag = false;
        List<SevenDayItem> items = ShowCategory("BS_Click");
        Until(() => items.All(i => i.StartLoading));
        Assert.All(items, i => Assert.Empty(i.EffectColor));
        // Qualities 1 to 5 keep the effect on; quality 0 turns it off.
        Assert.Equal(new[] { true, true, true, true, true, false }, items.Select(i => i.OpenEffect));
    }

    [Fact]
    public void IconIsDownloadedOnceThenReadFromTheCache()
    {
        List<SevenDayItem> first = OpenShouChong();
        Until(() => first.All(i => i.ItemTex.material != null));
        // Except drops the items of the first opening and keeps the seven new ones, which have
        // textures without any wait. The single GET line shows that the second opening read the
        // icon from the cache.
        List<SevenDayItem> again = OpenShouChong().Except(first).ToList();
        Assert.Equal(7, again.Count);
        Assert.All(again, i => Assert.NotNull(i.ItemTex.material));
        Assert.Same(first[0].ItemTex.material, again[0].ItemTex.material);
        Assert.Single(Regex.Matches(Output(), "GET /data/i/101.png"));
    }

    [Fact]
    public void BundleItemsAreLaidOutSixARow()
    {
        List<SevenDayItem> seven = ShowCategory("SJ_Click");
        // Six items fit in a row, 120 apart from -300; two rows sit at y 55 and -55, and a single
        // row sits at y 0.
        Assert.Equal(new[] { "-300,55", "-180,55", "-60,55", "60,55", "180,55", "300,55", "-300,-55" }, Positions(seven));
        List<SevenDayItem> six = ShowCategory("BS_Click");
        Assert.Equal(new[] { "-300,0", "-180,0", "-60,0", "60,0", "180,0", "300,0" }, Positions(six));
    }

    [Fact]
    public void TeHuiIgnoresClicksAndRepliesThatDoNotApply()
    {
        TeHui panel = mScene.TeHui;
        // No bundle yet: no claim key to send.
        panel.gameObject.SendMessage("LQ_Click");
        ShowCategory("SZ_Click");
        // Clicking the category already shown does not start a new load.
        panel.gameObject.SendMessage("SZ_Click");
        Assert.False(JiaZai.activeSelf);
        // A claim reply that arrives with no claim pending must not mark the bundle as claimed.
        panel.gameObject.SendMessage("LingQuResult", "1");
        Assert.False(panel.YiLingQu.activeSelf);
        mScene.Run(0.3f);
        // Only one line of this form appears across all these steps.
        Assert.Single(Regex.Matches(Output(), "server < talk tehui"));
    }

    [Fact]
    public void NoTextureFromBytesThatAreNoImage()
    {
        // Sixty-four zero bytes lack the PNG signature that the stub's LoadImage checks for.
        Assert.Null(Global.byte2texture(new byte[64]));
    }
}
