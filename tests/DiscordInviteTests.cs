/*
 * Tests of the Discord invite button: start, images, menu watch, drawing and clicks.
 */
using System.IO;
using System.Linq;
using DiscordInviteMod;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class DiscordInviteTests
{
    /// <summary>
    /// This is the one button drawn with a texture in the last repaint, or null when there is none;
    /// SingleOrDefault throws if two such buttons were drawn.
    /// </summary>
    private static DrawnControl Logo => GameHost.Drawn.SingleOrDefault(control => control.Kind == "Button" && control.Texture != null);
    /// <summary>
    /// Arrows are drawn as plain textures, so this counts every non-button texture in the last
    /// repaint.
    /// </summary>
    private static int Arrows => GameHost.Drawn.Count(control => control.Kind == "Texture");
    private static bool Shown => GameHost.Drawn.Any(control => control.Kind == "Button");

    [Fact]
    public void StartCreatesOneSharedButtonObjectAndASecondCopySkips()
    {
        Play.Start();
        Assert.NotNull(GameObject.Find("SharedDiscordInviteButton_BG").GetComponent<DiscordInviteComponent>());

        // Starting the mods a second time must log the skip message and still leave exactly one
        // component, with inactive objects counted too.
        ExampleHost.StartMods();

        Assert.Contains("already exists from another mod. Skipping creation.", Play.Log.ToString());
        Assert.Single(Object.FindObjectsByType<DiscordInviteComponent>(FindObjectsInactive.Include, FindObjectsSortMode.None));
    }

    [Fact]
    public void CachedLogoLoadsAndAFailedArrowDownloadIsNotCached()
    {
        Play.Start(false, "DiscordLogoCache.png");
        GameHost.Frame();

        // The logo's right edge is 1580 + 300 = 1880, the same as the text button's 1730 + 150 =
        // 1880, so either button stands 40 pixels in from a 1920-wide screen.
        Assert.Equal(new Rect(1580f, 40f, 300f, 300f), Logo.Rect);
        Assert.Equal(0, Arrows);
        // Only the logo is cached here, so the arrow fetch fails: no arrows are drawn and no arrow
        // cache file may be written.
        Assert.False(File.Exists(Path.Combine(Play.Folder, "plugins", "DiscordInviteMod", "DiscordArrowCache.png")));
    }

    [Fact]
    public void TextButtonStandsInWhenNoLogoLoads()
    {
        Play.Start();
        GameHost.Frame();

        Assert.Null(Logo);
        Assert.Equal(new Rect(1730f, 40f, 150f, 50f), Play.Drawn("Discord").Rect);
        Play.Click("Discord");
        Assert.Contains("[OpenURL] https://discord.gg/exampleinvite", Play.Log.ToString());
    }

    [Fact]
    public void LogoShowsThreeArrowsAroundItUntilTheFirstClick()
    {
        Play.Start(false, "DiscordLogoCache.png", "DiscordArrowCache.png");
        GameHost.Frame();

        Assert.Equal(3, Arrows);
        Assert.All(GameHost.Drawn.Where(control => control.Kind == "Texture"), arrow => Assert.Equal(160f, arrow.Rect.width));
    }

    [Fact]
    public void EveryClickOpensTheInviteAndTheFirstDropsTheArrowsForGood()
    {
        Play.Start(false, "DiscordLogoCache.png", "DiscordArrowCache.png");
        GameHost.Frame();
        for (int i = 0; i < 2; i++)
        {
            GameHost.Click(Logo.Rect.center);
            GameHost.Frame();
        }

        // Splitting on the URL gives one more piece than there are matches, so two clicks give
        // three pieces and a count of 2.
        Assert.Equal(2, Play.Log.ToString().Split("[OpenURL] https://discord.gg/exampleinvite").Length - 1);
        Assert.Equal(0, Arrows);
        // The first click is kept in the PlayerPrefs file, so after Play.Start(true) the logo
        // still shows but the arrows stay gone.
        Assert.Contains("Zenritec_DiscordInvite_HasClicked=1", File.ReadAllText(PlayerPrefs.FilePath));

        Play.Start(true);
        GameHost.Frame();
        Assert.NotNull(Logo);
        Assert.Equal(0, Arrows);
    }

    [Fact]
    public void AMenuButtonClickHidesTheButtonAndEscapeBringsItBack()
    {
        Play.Start();
        Assert.True(Shown);

        ExampleHost.PressButton("Settings");
        GameHost.Wait(0.6f);
        Assert.False(Shown);

        Play.Key(KeyCode.Escape);
        GameHost.Wait(0.6f);
        Assert.True(Shown);
    }

    [Fact]
    public void ButtonHidesWhileThePanelIsFadedOrLockedOrGoneOrASessionRuns()
    {
        Play.Start();
        var group = Object.FindFirstObjectByType<CanvasGroup>();

        // Each hiding cause is set in turn and undone before the next, so every check tests that
        // cause alone.
        group.alpha = 0f;
        GameHost.Wait(0.6f);
        Assert.False(Shown);

        group.alpha = 1f;
        group.interactable = false;
        GameHost.Wait(0.6f);
        Assert.False(Shown);

        group.interactable = true;
        GameObject.Find("Canvas/Menu/Button parent").name = "Other parent";
        GameHost.Wait(0.6f);
        Assert.False(Shown);

        GameObject.Find("Other parent").name = "Button parent";
        // Once the parent name is restored, renaming Menu to Title still shows the button, so the
        // Menu name is not needed.
        GameObject.Find("Canvas/Menu").name = "Title";
        GameHost.Wait(0.6f);
        Assert.True(Shown);

        // Starting a host hides the button within one frame, with no wait.
        NetworkManager.Singleton.StartHost();
        GameHost.Frame();
        Assert.False(Shown);
    }
}
