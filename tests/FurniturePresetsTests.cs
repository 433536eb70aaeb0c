/*
 * Tests of the furniture presets menu: start and spawn patch, menu, rebind, save, load, delete and
 * the game's art, all on the base that the example host builds.
 */
using System.IO;
using System.Linq;
using Example;
using FurniturePresetsMod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FurniturePresetsTests
{
    /// <summary>
    /// Presets live in a FurniturePresets folder under the plugin path, one .txt file per preset,
    /// named by the preset.
    /// </summary>
    private static string PresetFolder => Path.Combine(BepInEx.Paths.PluginPath, "FurniturePresets");
    private static string PresetFile(string name) => Path.Combine(PresetFolder, name + ".txt");

    /// <summary>
    /// Starts the game, puts the preset file Test in place if one is given, presses Host and
    /// returns this machine's spawned player.
    /// </summary>
    private static PlayerNetworking Host(string preset = null)
    {
        Play.Start();
        if (preset != null)
        {
            Directory.CreateDirectory(PresetFolder);
            File.WriteAllText(PresetFile("Test"), preset);
        }
        ExampleHost.PressButton("Host");
        GameHost.Frame();
        // The player is looked up after one frame, so that the spawn patch has had a frame to add
        // the menu.
        return Object.FindFirstObjectByType<PlayerNetworking>();
    }

    private static void HostAndOpenMenu(string preset = null)
    {
        Host(preset);
        // K is the default menu key, as StartBindsTheKeyAndTheSpawnPatchGivesTheHostPlayerTheMenu
        // checks.
        Play.Key(KeyCode.K);
    }

    /// <summary>
    /// Only active furniture is searched, and First throws when no piece has the name, so a missing
    /// piece fails the test at once.
    /// </summary>
    private static Furniture Named(string name) =>
        Object.FindObjectsByType<Furniture>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(f => f.name == name);

    private static Mannequin[] Mannequins => Object.FindObjectsByType<Mannequin>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    [Fact]
    public void StartBindsTheKeyAndTheSpawnPatchGivesTheHostPlayerTheMenu()
    {
        var player = Host();

        Assert.Equal(KeyCode.K, FurniturePresetsPlugin.MenuKey.Value);
        // Passing true counts inactive children too, so exactly one menu component may exist
        // anywhere under the player.
        Assert.Single(player.gameObject.GetComponentsInChildren<FurniturePresetsComponent>(true));
    }

    [Fact]
    public void RemoteAndClientPlayersGetNoMenu()
    {
        Host();
        var remote = new GameObject("Remote").AddComponent<PlayerNetworking>();
        // This player is neither hosting nor local, so spawning it must add no menu.
        remote.OnEntitySpawned();
        Assert.Null(remote.GetComponent<FurniturePresetsComponent>());

        // Play.Start resets the game without pressing Host, so even a local player that spawns
        // there gets no menu.
        Play.Start();
        var client = new GameObject("Client").AddComponent<PlayerNetworking>();
        client.IsLocalPlayer = true;
        client.OnEntitySpawned();
        Assert.Null(client.GetComponent<FurniturePresetsComponent>());
    }

    [Fact]
    public void KeyTogglesTheMenuAndTheCursor()
    {
        var player = Host();

        Play.Key(KeyCode.K);
        Assert.NotNull(Play.Drawn("Furniture Presets"));
        Assert.True(player.Controller.CursorVisible);

        Play.Key(KeyCode.K);
        // Closing the menu leaves nothing at all drawn, not just the panel hidden.
        Assert.Empty(GameHost.Drawn);
        Assert.False(player.Controller.CursorVisible);
    }

    [Fact]
    public void LoadIsBlockedOutsideTheBaseAndDuringARaid()
    {
        // An empty preset file still gives a row with an enabled LOAD button.
        HostAndOpenMenu("");
        Assert.True(Play.Drawn("LOAD").Enabled);

        GameProgressionManager.Instance.CurrentGameState = GameProgressionManager.GameState.InRaid;
        // The test waits 1.1 s before checking the raid state, instead of checking on the next
        // frame.
        GameHost.Wait(1.1f);
        Assert.NotNull(Play.Drawn("Blocked: Cannot load preset while the raid is active!"));
        Assert.False(Play.Drawn("LOAD").Enabled);

        Object.Destroy(Object.FindFirstObjectByType<HomeManager>().gameObject);
        GameHost.Wait(1.1f);
        Assert.NotNull(Play.Drawn("Blocked: Must be in the Base to load presets!"));
        Named("Table").transform.position = Vector3.up;
        File.WriteAllText(PresetFile("Test"), "[FURNITURE]\nIDName=Table\nPos=9,9,9");
        // LOAD was recorded with GUI.enabled false, and Clicked refuses a click while GUI.enabled
        // is false, so the Table stays at Vector3.up instead of moving to 9,9,9.
        Play.Click("LOAD");
        Assert.Equal(Vector3.up, Named("Table").transform.position);
    }

    [Fact]
    public void KeyButtonRebindsTheMenuKeyToTheNextPress()
    {
        HostAndOpenMenu();

        // The key button's label shows the bound key in brackets; after the click it reads Press
        // Key... until the next key press.
        Play.Click("Key: [K]");
        Assert.NotNull(Play.Drawn("Press Key..."));
        Play.Key(KeyCode.J);

        Assert.Equal(KeyCode.J, FurniturePresetsPlugin.MenuKey.Value);
        Assert.NotNull(Play.Drawn("Key: [J]"));
        // Pressing the new key J now closes the menu.
        Play.Key(KeyCode.J);
        Assert.Empty(GameHost.Drawn);
    }

    [Fact]
    public void SaveWritesFurnitureAndMannequinsButNotBlacklistedOnes()
    {
        HostAndOpenMenu();
        Play.Click("SAVE");

        // Each piece is written as a [FURNITURE] block of IDName, DataName, ObjName, Pos and Rot,
        // and each mannequin as a [MANNEQUIN] block with Pose and one slot,item line per item.
        // Numbers are written without trailing decimals. The Lamp's DataName is empty.
        Assert.Equal(
            "[FURNITURE]\nIDName=Chair\nDataName=Chair\nObjName=Chair\nPos=1,0,2\nRot=0,0,0,1\n" +
            "[FURNITURE]\nIDName=Table\nDataName=Table\nObjName=Table\nPos=3,0,2\nRot=0,0,0,1\n" +
            "[FURNITURE]\nIDName=Lamp\nDataName=\nObjName=Lamp\nPos=5,0,1\nRot=0,0,0,1\n" +
            "[MANNEQUIN]\nPos=-2,0,4\nRot=0,0,0,1\nPose=0\nItem=0,Helmet\nItem=1,Vest\n" +
            "[MANNEQUIN]\nPos=-4,0,4\nRot=0,0,0,1\nPose=0\nItem=2,Gloves\n",
            File.ReadAllText(PresetFile("MyBaseSetup")));
        // The three [FURNITURE] blocks and two [MANNEQUIN] blocks above match the counts in the
        // message, and the new file gives a row with LOAD.
        Assert.NotNull(Play.Drawn("Saved 3 furn & 2 mannequins!"));
        Assert.NotNull(Play.Drawn("LOAD"));
    }

    [Fact]
    public void SaveWithAnEmptyNameDoesNothing()
    {
        HostAndOpenMenu();
        // Clicking the name field gives it keyboard focus, and 11 Backspaces remove all 11
        // characters of MyBaseSetup.
        Play.Click("MyBaseSetup");
        for (int i = 0; i < "MyBaseSetup".Length; i++) Play.Key(KeyCode.Backspace);

        Play.Click("SAVE");

        Assert.NotNull(Play.Drawn("No presets found."));
        // With an empty name nothing is written, so the folder holds no file and the list shows
        // the empty message.
        Assert.Empty(Directory.GetFiles(PresetFolder));
    }

    [Fact]
    public void LoadMovesFurnitureAndRedressesMannequinsFromPoolFloorAndSpares()
    {
        HostAndOpenMenu("[FURNITURE]\nIDName=Chair\nPos=10,0,10\nRot=0,1,0,0\n" +
            "[MANNEQUIN]\nPos=0,0,9\nRot=0,0,0,1\nPose=3\nItem=0,Gloves\nItem=1,Boots\nItem=3,Helmet\nItem=4,Crown\n");

        // The preset names Helmet, Vest and Gloves across the base's two mannequins, plus Boots
        // and a Crown.
        Play.Click("LOAD");

        Assert.NotNull(Play.Drawn("Loaded 1 Furn, 1 Mannequins!"));
        // A piece that must be created carries Unity's "(Clone)" suffix, so Chair(Clone) was
        // spawned.
        Assert.Equal(new Vector3(10f, 0f, 10f), Named("Chair(Clone)").transform.position);
        Assert.Equal(new Quaternion(0f, 1f, 0f, 0f), Named("Chair(Clone)").transform.rotation);
        Assert.Equal(new Vector3(0f, 0f, 9f), Mannequins[0].transform.position);
        Assert.Equal(3, Mannequins[0].PoseIndex);
        // Crown, saved in slot 4, appears in no outfit, and the other mannequin ends up bare.
        Assert.Equal("0=Gloves 1=Boots 3=Helmet", ExampleHost.Outfit(Mannequins[0]));
        Assert.Equal("", ExampleHost.Outfit(Mannequins[1]));
        var loose = Object.FindObjectsByType<ItemInstance>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        Assert.Equal("Vest", Assert.Single(loose).name);
        // Vest, which the preset does not name, is left loose at (0, 1.5, 9), 1.5 above the loaded
        // mannequin's position.
        Assert.Equal(new Vector3(0f, 1.5f, 9f), loose[0].transform.position);
    }

    [Fact]
    public void LoadMovesEachSceneFurnitureAtMostOnce()
    {
        HostAndOpenMenu("[FURNITURE]\nIDName=Table\nPos=7,0,0\n[FURNITURE]\nIDName=Table\nPos=8,0,0\n");

        Play.Click("LOAD");

        // Both entries name Table, but the scene has only one Table, so only the first entry moves
        // it and the count is 1.
        Assert.NotNull(Play.Drawn("Loaded 1 Furn, 0 Mannequins!"));
        Assert.Equal(new Vector3(7f, 0f, 0f), Named("Table").transform.position);
    }

    [Fact]
    public void LoadTakesNoFurnitureWhoseNameOnlyContainsTheSavedOne()
    {
        HostAndOpenMenu("[FURNITURE]\nIDName=Table\nPos=7,0,0\n[FURNITURE]\nIDName=TableLarge\nPos=9,0,0\n");
        // The old Table is destroyed and TableLarge is added before a new Table, so a match on
        // contained names could give the Table entry to TableLarge.
        Object.Destroy(Named("Table").gameObject);
        ExampleHost.AddFurniture("TableLarge", "TableLarge", new Vector3(3f, 0f, 6f));
        ExampleHost.AddFurniture("Table", "Table", new Vector3(3f, 0f, 2f));

        Play.Click("LOAD");

        Assert.Equal(new Vector3(7f, 0f, 0f), Named("Table").transform.position);
        Assert.Equal(new Vector3(9f, 0f, 0f), Named("TableLarge").transform.position);
    }

    [Theory]
    [InlineData("Pose=up")]
    [InlineData("Item=head,Helmet")]
    public void LoadWithABadNumberMovesNothing(string badLine)
    {
        // The bad line comes after the valid Table entry, yet nothing moves: the Table stays at
        // (3, 0, 2) and the mannequin at (−2, 0, 4).
        HostAndOpenMenu("[FURNITURE]\nIDName=Table\nPos=7,0,0\n[MANNEQUIN]\nPos=0,0,9\n" + badLine + "\n");

        Play.Click("LOAD");

        Assert.NotNull(Play.Drawn("Load Error! Check Log."));
        Assert.Equal(new Vector3(3f, 0f, 2f), Named("Table").transform.position);
        Assert.Equal(new Vector3(-2f, 0f, 4f), Mannequins[0].transform.position);
    }

    [Fact]
    public void DeleteRemovesThePresetFileAndItsRow()
    {
        HostAndOpenMenu("");

        // X is the delete button on the Test row, the only row.
        Play.Click("X");

        Assert.False(File.Exists(PresetFile("Test")));
        Assert.NotNull(Play.Drawn("No presets found."));
    }

    [Fact]
    public void MenuUsesTheGameArtWhenFoundAndPlainBoxesOtherwise()
    {
        HostAndOpenMenu();
        var panel = Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(i => i.name == "Image");
        Assert.Same(panel.sprite.texture, GameHost.Drawn[0].Texture);
        // This rect is a 600×620 panel centred on a 1920×1080 screen: (1920 − 600) / 2 = 660 and
        // (1080 − 620) / 2 = 230.
        Assert.Equal(new Rect(660f, 230f, 600f, 620f), GameHost.Drawn[0].Rect);

        Host();
        // Every Image is destroyed, including inactive ones, so no art can be found and the menu
        // falls back to a plain Box at the same rect.
        foreach (var image in Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Object.Destroy(image);
        Play.Key(KeyCode.K);
        Assert.Equal("Box", GameHost.Drawn[0].Kind);
        Assert.Equal(new Rect(660f, 230f, 600f, 620f), GameHost.Drawn[0].Rect);
    }
}
