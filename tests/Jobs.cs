/*
 * Drives the whole program end to end through the Headset fixture, one fresh instance per test,
 * paired unless a test asks otherwise. Each test clicks scene paths, waits with Until for a path
 * or text to show with no preloader, and asserts on the text dump that Player.Show returns.
 * EngineHost.RunFor advances frames for a fixed time where a test must show that something did not
 * happen. ApiKey is read and written directly to plant or check the stored key. Disposing the
 * Headset stops the portal and deletes its temp data folder.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static Headset;

/// <summary>One test a job of shared/JOBS.md, through the scene that player/ builds and the real scripts.</summary>
public class Jobs
{
    /// <summary>
    /// Path prefix of the video screen's control panel, under which the playback buttons, labels
    /// and slider are found.
    /// </summary>
    const string Pause = "VideoScreen/Pause/";

    /// <summary>
    /// Waits for the Coral Reef title before clicking Play so the right video starts, then for the
    /// panel's Close button so callers begin with the video screen up; the HQ test passes Tile +
    /// "1" to reach it from the grid.
    /// </summary>
    static void OpenCoralReef(Headset h, string from = Featured + "ButtonDetails")
    {
        h.Click(from);
        h.Until(Right + "Title \"Coral Reef\"");
        h.Click(Right + "Play");
        h.Until(Pause + "Close");
    }

    [Fact]
    public void Pairing_KeepsTheLoginScreenUntilTheCodeIsLinked_ThenStoresTheKeyAndOpensTheMenu()
    {
        using var h = new Headset(paired: false);
        // The four-digit code is read off the login screen before the portal knows it, so Check
        // cannot succeed yet.
        string code = Regex.Match(h.Until("LoginScreen/Code \""), "Code \"(\\d{4})\"").Groups[1].Value;
        h.Click("LoginScreen/Check");
        // One second of frames lets the refused check come back; the login screen must stay and no
        // key may be stored.
        EngineHost.RunFor(1);
        Assert.Contains("LoginScreen/Check", Player.Show());
        Assert.False(ApiKey.IssetApiKey());

        // Link polls the portal's link page until it accepts the code.
        h.Link(code);
        h.Click("LoginScreen/Check");
        Assert.DoesNotContain("LoginScreen", h.Until(Featured + "Title"));
        Assert.True(ApiKey.IssetApiKey());
    }

    [Fact]
    public void StoredKey_OpensTheMenuAfterARestart_ARefusedKeyIsDeletedAndPairingStartsOver()
    {
        using var h = new Headset();
        // Restart keeps the same data folder, so the key stored by pairing is read again and the
        // menu opens without a login.
        h.Restart();
        Assert.DoesNotContain("LoginScreen", h.Until(Featured + "Title"));

        // A key the portal refuses must be deleted on start, sending the program back to a new
        // pairing code.
        ApiKey.SetApiKey("refused");
        h.Restart();
        h.Until("LoginScreen/Code");
        Assert.False(ApiKey.IssetApiKey());
    }

    [Fact]
    public void CatalogueTabs_TabZeroTakesTheFeaturedVideoOutOfTheGrid_OtherTabsDoNot()
    {
        using var h = new Headset();
        // On the home tab the featured video is Coral Reef; it stays out of the grid, whose four
        // tiles (0 to 3) fill one row with no second row.
        var shown = h.Until(Tile + "3/Text");
        Assert.Contains(Featured + "Title \"Coral Reef\"", shown);
        Assert.Contains(Featured + "Artist \"Mara Lind\"", shown);
        Assert.Contains(Tile + "0/Image [image  24x40]", shown);
        Assert.DoesNotContain("Text \"Coral Reef\"", shown);
        Assert.DoesNotContain("row(Clone)#1", shown);

        // On Films the featured banner is gone and Coral Reef is back as tile 0; the nav image
        // moves from Home to Films.
        h.Click("Nav/Films");
        shown = h.Until(Tile + "2/Text \"Alpine Morning\"");
        Assert.Contains(Tile + "0/Text \"Coral Reef\"", shown);
        Assert.DoesNotContain("Featured/main_tab", shown);
        Assert.Contains("Nav/Films/Image", shown);
        Assert.DoesNotContain("Nav/Home/Image", shown);
    }

    [Fact]
    public void Sort_AsksForTheListInTheChosenOrder_ASecondClickReversesIt_RowsHoldFour()
    {
        using var h = new Headset();
        // Sorting by NAME ascending puts Alpine Morning first and Desert Wind fourth, so the fifth
        // title, Night Sky, opens row #1; waiting for it means the whole list is laid out.
        h.Click("MenuScreen/Sort/NAME");
        var shown = h.Until("row(Clone)#1/item(Clone)#0/Text \"Night Sky\"");
        Assert.Contains(Tile + "0/Text \"Alpine Morning\"", shown);
        Assert.Contains(Tile + "3/Text \"Desert Wind\"", shown);
        Assert.Contains("Sort/NAME/Up", shown);
        Assert.DoesNotContain("Sort/NAME/Down", shown);

        // A second click on the same sort reverses the order, and the arrow flips from Up to Down.
        h.Click("MenuScreen/Sort/NAME");
        shown = h.Until("row(Clone)#1/item(Clone)#0/Text \"Alpine Morning\"");
        Assert.Contains(Tile + "0/Text \"Night Sky\"", shown);
        Assert.Contains("Sort/NAME/Down", shown);
        Assert.DoesNotContain("Sort/NAME/Up", shown);
    }

    [Fact]
    public void Collections_ShowTheirVideoCounts_AClickListsTheVideosUnderTheTitle()
    {
        using var h = new Headset();
        h.Click("Nav/Collections");
        // Waiting for the second collection's count means both collections are built before their
        // texts are checked.
        var shown = h.Until("collectionItem(Clone)#1/Total \"3 Videos\"");
        Assert.Contains("collectionItem(Clone)#0/Title \"Water\"", shown);
        Assert.Contains("collectionItem(Clone)#0/Total \"2 Videos\"", shown);

        // Opening the second collection, Journeys, lists its three videos under its title, with no
        // fourth tile and no featured banner.
        h.Click("CollectionsScreen/ViewPort/Content/row(Clone)#0/collectionItem(Clone)#1");
        shown = h.Until(Tile + "2/Text \"Alpine Morning\"");
        Assert.Contains("ListTitle/listTitleObject(Clone)#0/Title \"Journeys\"", shown);
        Assert.Contains(Tile + "0/Text \"Desert Wind\"", shown);
        Assert.DoesNotContain(Tile + "3", shown);
        Assert.DoesNotContain("Featured/main_tab", shown);
    }

    [Fact]
    public void Details_ShowTextsGalleryAndButtonsByStatus_HideEmptyBlocksAndTheArrowsAtTheEnds()
    {
        using var h = new Headset();
        h.Click(Featured + "ButtonDetails");
        var shown = h.Until("Gallery/Photo1");
        Assert.Contains(Right + "Author \"Artist: Mara Lind\"", shown);
        Assert.Contains(Right + "Biography \"Mara films under water.\"", shown);
        Assert.Contains(Right + "Credits \"Camera: Mara Lind\"", shown);
        Assert.Contains("Left/Image [image  64x36]", shown);
        Assert.Contains(Right + "Play", shown);
        Assert.Contains(Right + "Remove", shown);
        Assert.DoesNotContain(Right + "AddAndPlay", shown);
        // A gallery photo swaps the large left image at once, so the dump is checked without
        // waiting.
        h.Click("DetailsScreen/ViewPort/Content/Details/Left/Gallery/Photo1");
        Assert.Contains("Left/Image [image  32x32]", Player.Show());

        // Night Sky is first in the list, so Prev is hidden; it has no credits, so that block is
        // hidden, and it is outside the library, so AddAndPlay shows.
        h.Click("DetailsScreen/Prev");
        shown = h.Until(Right + "Title \"Night Sky\"");
        Assert.DoesNotContain("DetailsScreen/Prev", shown);
        Assert.DoesNotContain("Credits Title", shown);
        Assert.Contains(Right + "AddAndPlay", shown);

        h.Click("DetailsScreen/Next");
        h.Until(Right + "Title \"Coral Reef\"");
        // Desert Wind has no biography and no picture, so its block is hidden and the shared
        // noImage sprite shows.
        h.Click("DetailsScreen/Next");
        shown = h.Until(Right + "Title \"Desert Wind\"");
        Assert.DoesNotContain("Biography", shown);
        Assert.Contains("Left/Image [image noImage", shown);
        h.Click("DetailsScreen/Next");
        shown = h.Until(Right + "Title \"City Lights\"");
        Assert.Contains("Gallery/Photo5", shown);
        Assert.Contains(Right + "Play", shown);
        Assert.Contains(Right + "Remove", shown);
        // Alpine Morning is last, so Next is hidden while Prev stays.
        h.Click("DetailsScreen/Next");
        shown = h.Until(Right + "Title \"Alpine Morning\"");
        Assert.Contains(Right + "Biography \"Eva climbs with a camera.\"", shown);
        Assert.DoesNotContain("DetailsScreen/Next", shown);
        Assert.Contains("DetailsScreen/Prev", shown);
        // Unity's Object truth test is false once a texture is destroyed, so this checks that
        // switching details never destroyed the shared noImage.
        Assert.True(h.player.actionController.noImage.texture, "the shared noImage texture was destroyed");

        // With a key the portal refuses, moving to another video must not leave the preloader
        // showing.
        ApiKey.SetApiKey("refused");
        h.Click("DetailsScreen/Prev");
        EngineHost.RunFor(1);
        Assert.DoesNotContain("Preloader", Player.Show());
    }

    [Fact]
    public void AddAndPlay_AFreeVideoJoinsTheLibrary_APricedOneIsRefused()
    {
        using var h = new Headset();
        // Tile 0 on the home tab is Night Sky, which is free, so AddAndPlay adds it and the
        // buttons switch to Play and Remove.
        h.Click(Tile + "0");
        h.Until(Right + "Title \"Night Sky\"");
        h.Click(Right + "AddAndPlay");
        var shown = h.Until(Right + "Remove");
        Assert.Contains(Right + "Play", shown);
        Assert.DoesNotContain(Right + "AddAndPlay", shown);

        h.Click("DetailsScreen/Next");
        h.Until(Right + "Title \"Coral Reef\"");
        // Desert Wind has a price, so AddAndPlay is refused and, a second later, the buttons are
        // unchanged.
        h.Click("DetailsScreen/Next");
        h.Until(Right + "Title \"Desert Wind\"");
        h.Click(Right + "AddAndPlay");
        EngineHost.RunFor(1);
        shown = Player.Show();
        Assert.Contains(Right + "AddAndPlay", shown);
        Assert.DoesNotContain(Right + "Play", shown);
    }

    [Fact]
    public void RemoveFromLibrary_TheDetailsComeBackWithTheNewStatus()
    {
        using var h = new Headset();
        h.Click(Featured + "ButtonDetails");
        h.Until(Right + "Remove");
        // Removing from the library reloads the same details with AddAndPlay in place of Remove.
        h.Click(Right + "Remove");
        var shown = h.Until(Right + "AddAndPlay");
        Assert.Contains(Right + "Title \"Coral Reef\"", shown);
        Assert.DoesNotContain(Right + "Remove", shown);
    }

    [Fact]
    public void Play_ShowsTheLength_PausesSeeksOnReleaseOnly_EndsAndClosesToTheSameDetails()
    {
        using var h = new Headset();
        OpenCoralReef(h);
        var shown = Player.Show();
        // The 4-second video shows 00:04 and a 0 to 4 slider, and streams in SIDE mode from
        // get_video_url with a token and video=1.
        Assert.Contains(Pause + "TimeEnd \"00:04\"", shown);
        Assert.Contains(Pause + "Slider [slider 0.0/4.0]", shown);
        Assert.Matches("Sphere \\[video SIDE http\\S*/api/get_video_url\\?token=\\w+&video=1 0.0/4.0\\]", shown);

        // Setting the slider value as a drag does must not seek; only the release sent by the
        // slide command moves playback to 2.0 and updates the start time.
        h.player.videoControl.slider.value = 3;
        EngineHost.RunFor(0.2);
        Assert.Contains("&video=1 0.0/4.0]", Player.Show());
        Assert.Equal("", h.player.Run("slide " + Pause + "Slider 2"));
        Assert.Contains("&video=1 2.0/4.0]", Player.Show());
        Assert.Contains(Pause + "TimeStart \"00:02\"", Player.Show());

        // Playback is paused three ways in turn: the PlayStream button, the p key and the
        // controller trigger.
        h.Click(Pause + "PlayStream");
        h.Until(" playing]");
        h.player.Run("key p");
        Assert.DoesNotContain(" playing]", h.Until(Pause + "PlayStream"));
        h.Click(Pause + "PlayStream");
        h.Until(" playing]");
        h.player.Run("trigger on");
        Assert.DoesNotContain(" playing]", h.Until(Pause + "PlayStream"));
        h.player.Run("trigger off");

        // Playing to the end shows EndVideo, whose Close returns to the same details and leaves
        // the video screen.
        h.Click(Pause + "PlayStream");
        h.Until("VideoScreen/EndVideo/Close");
        h.Click("VideoScreen/EndVideo/Close");
        shown = h.Until(Right + "Title \"Coral Reef\"");
        Assert.DoesNotContain("VideoScreen", shown);
    }

    [Fact]
    public void HQ_SwitchesMaterialSpriteAndStream_IsKeptForTheVideo_AndItsDownloadAndDeleteActOnTheHQFile()
    {
        using var h = new Headset();
        OpenCoralReef(h);
        // HQ swaps the button sprite to hq_on, the sphere to VR mode and the stream URL to
        // hq=true.
        h.Click(Pause + "HQ");
        var shown = h.Until("[image hq_on");
        Assert.Contains("[video VR ", shown);
        Assert.Contains("&video=1&hq=true ", shown);

        // Leaving for the menu and reopening from the grid must keep HQ on for this video.
        h.Click(Pause + "Return");
        h.Until("row(Clone)#1/item(Clone)#0");
        OpenCoralReef(h, Tile + "1");
        shown = Player.Show();
        Assert.Contains("[image hq_on", shown);
        Assert.Contains("[video VR ", shown);
        Assert.Contains("&video=1&hq=true ", shown);

        // Downloading in HQ saves only 1_hq.mp4 and plays from it; Delete removes that file and
        // falls back to the HQ stream.
        h.Click(Pause + "Download");
        shown = h.Until(Pause + "Delete");
        Assert.True(File.Exists(Path.Combine(h.Internal, "1_hq.mp4")));
        Assert.False(File.Exists(Path.Combine(h.Internal, "1.mp4")));
        Assert.Contains("[video VR " + h.Internal + "/1_hq.mp4", shown);
        h.Click(Pause + "Delete");
        Assert.False(File.Exists(Path.Combine(h.Internal, "1_hq.mp4")));
        Assert.Contains("&video=1&hq=true ", Player.Show());

        h.Click(Pause + "PlayStream");
        h.Until(" playing]");
        // After 1.2 seconds of playback, ChangeQualityTask switches HQ off; the slider must keep a
        // position between 1 and 3 seconds rather than restart at 0.
        EngineHost.RunFor(1.2);
        h.player.videoControl.ChangeQualityTask();
        shown = h.Until(Pause + "PlayStream");
        Assert.Contains("[image hq_off", shown);
        Assert.Matches("Slider \\[slider [1-3]\\.\\d/4\\.0\\]", shown);
    }

    [Fact]
    public void Download_ShowsProgressSavesTheFileAndPlaysFromIt_CancelAndDeleteGoBackToStreaming()
    {
        using var h = new Headset();
        OpenCoralReef(h);
        h.Click(Pause + "Download");
        h.Until("VideoScreen/DownloadMenu/Cancel");
        // After 0.6 seconds the progress reads between 1% and 99%, so the download is under way
        // and not yet done.
        EngineHost.RunFor(0.6);
        Assert.Matches("Progress \"[1-9]\\d?%\"", Player.Show());
        var shown = h.Until(Pause + "PlayFile");
        string file = Path.Combine(h.Internal, "1.mp4");
        // The saved file must be 2006 bytes, and the sphere plays it from the internal folder.
        Assert.Equal(2006, new FileInfo(file).Length);
        Assert.Contains("[video SIDE " + file, shown);

        h.Click(Pause + "Close");
        h.Until(Right + "Title \"Coral Reef\"");
        // Reopening the video finds the file and plays it; Delete removes it and goes back to
        // streaming.
        h.Click(Right + "Play");
        h.Until(Pause + "PlayFile");
        h.Click(Pause + "Delete");
        Assert.False(File.Exists(file));
        Assert.Contains(Pause + "PlayStream", Player.Show());

        h.Click(Pause + "Download");
        h.Until("VideoScreen/DownloadMenu/Cancel");
        // Cancelling a download returns the Download button and the plain stream with no hq flag.
        h.Click("VideoScreen/DownloadMenu/Cancel");
        shown = h.Until(Pause + "Download");
        Assert.Contains(Pause + "PlayStream", shown);
        Assert.Contains("&video=1 ", shown);
    }

    [Fact]
    public void LocalStorageCleanUp_DeletesFilesOfVideosNotInTheLibrary_AndTheDataFolder()
    {
        using var h = new Headset();
        // Three files are planted; the test expects the file of video 2 to be deleted on restart
        // and those of videos 1 and 4 to be kept.
        foreach (var name in new[] { "1.mp4", "4_hq.mp4", "2.mp4" }) File.WriteAllText(Path.Combine(h.Internal, name), "x");
        Directory.CreateDirectory(Path.Combine(h.data, ".data"));
        h.Restart();
        h.Until(Featured + "Title");
        // Order sorts the remaining names so the comparison does not depend on directory order.
        Assert.Equal(new[] { "1.mp4", "4_hq.mp4" }, Directory.GetFiles(h.Internal).Select(Path.GetFileName).Order());
        Assert.False(Directory.Exists(Path.Combine(h.data, ".data")));
    }

    [Fact]
    public void Settings_ShowTheVersion_QuitEnds_LogoutDeletesTheKeyAndPairsAgain()
    {
        using var h = new Headset();
        h.Click("Nav/Settings");
        h.Until("SettingsScreen/Version \"APP VERSION: 1.4\"");
        // Quit only sets EngineHost.quitRequested here, so the settings screen is still there for
        // Logout.
        h.Click("SettingsScreen/Quit");
        Assert.True(EngineHost.quitRequested);
        // Logout deletes the key and shows a new pairing code.
        h.Click("SettingsScreen/Logout");
        Assert.DoesNotContain("SettingsScreen", h.Until("LoginScreen/Code"));
        Assert.False(ApiKey.IssetApiKey());
    }

    [Fact]
    public void Controller_AThumbstickScrollsTheShownList_ATileTapWhileDraggingIsIgnored()
    {
        using var h = new Headset();
        h.Until(Tile + "3/Text");
        // Holding the stick at -1 for 0.3 seconds must scroll the menu, seen as a scroll value
        // from 0.0 to 0.8.
        h.player.Run("stick -1");
        EngineHost.RunFor(0.3);
        h.player.Run("stick 0");
        Assert.Matches("MenuScreen \\[scroll 0\\.[0-8]", Player.Show());

        // Pressing the trigger at pointer 0 and moving to 0.5 makes a drag, during which a tile
        // click must not open details.
        h.player.Run("pointer 0");
        h.player.Run("trigger on");
        EngineHost.RunFor(0.1);
        h.player.Run("pointer 0.5");
        EngineHost.RunFor(0.1);
        h.Click(Tile + "0");
        EngineHost.RunFor(1);
        Assert.DoesNotContain("DetailsScreen", Player.Show());

        // After the trigger is released the same tile click opens Night Sky.
        h.player.Run("trigger off");
        EngineHost.RunFor(0.1);
        h.Click(Tile + "0");
        h.Until(Right + "Title \"Night Sky\"");
    }
}
