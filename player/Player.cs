// The start of the program, doing the engine's part: Unity scenes are not written, so this builds in code
// the scene that src/ looks up, runs the frame loop of the engine stand-in, and takes the user's
// controller and screen actions as typed lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Owns the scene built for the program. Start creates it, Run applies one typed action to it, and
/// Main feeds typed lines to Run between engine frames. The public fields keep the main scripts
/// reachable after Build.
/// </summary>
public class Player
{
    public ActionController actionController;
    public VideoControl videoControl;
    public DownloadManager downloadManager;
    GameObject pointerDot;
    /// <summary>
    /// One shared 64x64 sprite named "blank" goes on every Picture, so Show prints such images as
    /// "[image blank 64x64]" until a script sets another sprite.
    /// </summary>
    static readonly Sprite blank = Blank("blank");

    public static void Main(string[] args)
    {
        // Gives the word after the first occurrence of the flag. If the flag is absent or is the
        // last word, it gives the fallback: ["--data", "d"] gives "d" for "--data" and the default
        // address for "--server".
        string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        var player = Start(Arg("--server", "http://127.0.0.1:5080"), Arg("--data", "player-data"));
        var lines = new BlockingCollection<string>();
        // Console input is read on a background thread so the frame loop never blocks.
        // CompleteAdding runs at the end of input, and IsCompleted turns true only once every
        // queued line has been taken, so each typed line still runs.
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        double waitUntil = 0;
        while (!EngineHost.quitRequested)
        {
            EngineHost.Frame();
            // With the frame's own work, a 15 ms pause gives about sixty frames a second.
            Thread.Sleep(15);
            // Frames keep running during a wait, but no lines are taken. "wait 2.5" typed at time
            // 10 holds the next line until time 12.5.
            if (EngineHost.time < waitUntil) continue;
            if (lines.IsCompleted) break;
            // At most one line is taken per frame, so each action's effects get at least one frame
            // to run before the next action.
            if (!lines.TryTake(out var line)) continue;
            var words = line.Trim().Split(' ', 2);
            if (words[0] == "wait") waitUntil = EngineHost.time + double.Parse(words[1], CultureInfo.InvariantCulture);
            else if (words[0] == "quit") break;
            else Console.Write(player.Run(line));
        }
    }

    /// <summary>Starts the program as the headset would: the engine reset, the portal's address set, the scene built.</summary>
    public static Player Start(string server, string dataDir)
    {
        // Reset clears the object list that every new GameObject joins, so it must come before
        // Build. It also leaves the scene unloaded, so no Awake runs while Build adds components;
        // all of them wait for the first Frame.
        EngineHost.Reset(dataDir);
        ActionController.urlFiles = server;
        // The API address is the server root plus "/api/"; the file address is the bare root.
        ActionController.urlApi = server + "/api/";
        var player = new Player();
        player.Build();
        return player;
    }

    /// <summary>Runs one typed action (all but wait and quit) and returns what it prints.</summary>
    public string Run(string line)
    {
        // Only the first space splits the action from its argument. The argument is trimmed, and
        // it is empty when there is none.
        var words = line.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "show": return Show();
            case "click":
                var button = Find(arg)?.GetComponent<Button>();
                // Only a button that is active in the hierarchy and enabled is clicked. A missing
                // path, a non-button or a hidden button gives the message instead.
                if (button == null || !button.gameObject.activeInHierarchy || !button.enabled) return "no shown button " + arg + "\n";
                button.onClick.Invoke();
                return "";
            case "slide":
                // The last space separates the value, because object names such as "Biography
                // Title" hold spaces. "VideoScreen/Pause/Slider 30" gives the path
                // "VideoScreen/Pause/Slider" and the value 30.
                int at = arg.LastIndexOf(' ');
                var slider = at < 0 ? null : Find(arg.Substring(0, at))?.GetComponent<Slider>();
                if (slider == null || !slider.gameObject.activeInHierarchy) return "no shown slider " + arg + "\n";
                slider.value = Number(arg.Substring(at + 1));
                // After the value is set, the active pointer-up handlers on the slider and below
                // it are called, as if a drag had been released there.
                foreach (var handler in slider.gameObject.GetComponentsInChildren<IPointerUpHandler>(false)) handler.OnPointerUp(new PointerEventData());
                return "";
            // The key counts as down only in the next frame, after Input.EndFrame moves it from
            // pressed to down.
            case "key": Input.PressKey(arg); return "";
            case "trigger":
                // Both the button and its analog axis are set. "on" gives true and 1; any other
                // word gives false and 0.
                OVRInput.Set(OVRInput.Button.PrimaryIndexTrigger, arg == "on");
                OVRInput.Set(OVRInput.Axis1D.PrimaryIndexTrigger, arg == "on" ? 1 : 0);
                return "";
            // Only the stick's vertical axis is set; x stays 0.
            case "stick": OVRInput.Set(OVRInput.Axis2D.PrimaryThumbstick, new Vector2(0, Number(arg))); return "";
            // Only the dot's height changes. Build hands this same dot to both scrolling
            // interactions.
            case "pointer": pointerDot.transform.position = new Vector3(0, Number(arg), 0); return "";
            default: return "actions: show, click PATH, slide PATH VALUE, key K, trigger on|off, stick Y, pointer Y, wait SECONDS, quit\n";
        }
    }

    /// <summary>
    /// Roots come out in creation order, because EngineHost.objects is appended as objects are
    /// made.
    /// </summary>
    static IEnumerable<GameObject> Roots => EngineHost.objects.Where(o => o.transform.parent == null);

    /// <summary>
    /// A null parent stands for the scene's roots. Indexes count from zero, so the first copy is
    /// "item(Clone)#0". Names that are not copies stay plain even when repeated.
    /// </summary>
    static IEnumerable<(string, GameObject)> Children(Transform parent)
    {
        var list = parent == null ? Roots.ToList() : parent.Cast<Transform>().Select(t => t.gameObject).ToList();
        // Copies are told apart by their place among the copies of the same name, as "item(Clone)#2".
        return list.Select(o => (o.name.EndsWith("(Clone)") ? o.name + "#" + list.Where(s => s.name == o.name).ToList().IndexOf(o) : o.name, o));
    }

    /// <summary>The object at a path that Show prints.</summary>
    public static GameObject Find(string path)
    {
        GameObject found = null;
        foreach (var part in path.Split('/'))
        {
            // Each part is matched among the children of the previous match, starting at the
            // roots. If several siblings share a name, the first one wins.
            found = Children(found?.transform).Where(c => c.Item1 == part).Select(c => c.Item2).FirstOrDefault();
            if (found == null) return null;
        }
        return found;
    }

    /// <summary>Every shown object that has something to show: text, button, image, slider, scroll, video.</summary>
    public static string Show()
    {
        var output = new StringBuilder();
        void Walk(Transform parent, string prefix)
        {
            foreach (var (name, o) in Children(parent))
            {
                // Skipping an inactive object also skips everything under it, so only objects
                // active in the hierarchy are printed.
                if (!o.activeSelf) continue;
                string path = prefix + name, line = "";
                if (o.GetComponent<Text>() is Text text) line += " \"" + text.text + "\"";
                if (o.GetComponent<Button>() is Button button) line += button.enabled ? " [button]" : " [button off]";
                if (o.GetComponent<Image>()?.sprite is Sprite s) line += $" [image {s.name} {s.rect.width}x{s.rect.height}]";
                if (o.GetComponent<Slider>() is Slider slider) line += $" [slider {slider.value:0.0}/{slider.maxValue:0.0}]";
                if (o.GetComponent<ScrollRect>() is ScrollRect scroll) line += $" [scroll {scroll.verticalNormalizedPosition:0.000}]";
                if (o.GetComponent<VideoPlayer>() is VideoPlayer v)
                    line += $" [video {o.GetComponent<Renderer>().material?.name} {v.url} {v.time:0.0}/{v.length:0.0}{(v.isPlaying ? " playing" : "")}]";
                // An object with nothing to show prints no line, but its children are still
                // walked.
                if (line != "") output.Append(path).Append(line).Append('\n');
                Walk(o.transform, path + "/");
            }
        }
        Walk(null, "");
        return output.ToString();
    }

    /// <summary>
    /// The sprite takes its texture's name, so Show can tell sprites such as "hq_on" from "hq_off"
    /// by name.
    /// </summary>
    static Sprite Blank(string name) => Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));

    static GameObject Node(string name, GameObject parent, bool active = true, params Type[] components)
    {
        var o = new GameObject(name);
        // The parent is set before components are added and before SetActive, so activity checks
        // made on the way already see the parent.
        o.transform.SetParent(parent?.transform);
        foreach (var type in components) o.AddComponent(type);
        o.SetActive(active);
        return o;
    }

    static Text Label(string name, GameObject parent, string text = "")
    {
        var label = Node(name, parent).AddComponent<Text>();
        label.text = text;
        return label;
    }

    static GameObject Picture(string name, GameObject parent, params Type[] components)
    {
        var o = Node(name, parent, true, components);
        o.AddComponent<Image>().sprite = blank;
        return o;
    }

    static GameObject Press(string name, GameObject parent, string text, UnityAction onClick = null, bool active = true)
    {
        var o = Node(name, parent, active, typeof(Button));
        o.AddComponent<Text>().text = text;
        if (onClick != null) o.GetComponent<Button>().onClick.AddListener(onClick);
        return o;
    }

    /// <summary>A screen that scrolls: a ScrollRect with its content at "ViewPort/Content".</summary>
    static GameObject Scrolled(string name, GameObject content, params Type[] components)
    {
        var screen = Node(name, null, false, components);
        var viewPort = Node("ViewPort", screen);
        content.transform.SetParent(viewPort.transform);
        content.name = "Content";
        content.transform.rect = new Rect(0, 0, 1000, 1000);
        return screen;
    }

    void Build()
    {
        var root = Node("ActionController", null, true);
        var ac = actionController = root.AddComponent<ActionController>();
        var ovr = Node("OVR", null);
        pointerDot = Node("PointerDot", ovr);
        ac.OVR = ovr;
        ac.Background = Node("Background", null);
        ac.Arrows = Node("Arrows", null);
        ac.preloader = Label("Preloader", null, "Loading…").gameObject;
        ac.preloader.SetActive(false);
        ac.noImage = Blank("noImage");

        // The templates sit under an inactive root, so Show skips them and the frame loop runs no
        // script on them. Their own active flag is true, and Copy keeps that flag, so instantiated
        // copies come out active.
        var prefabs = Node("Prefabs", null, false);
        ac.row = Node("row", prefabs);
        ac.item = Node("item", prefabs, true, typeof(Button));
        Label("Text", ac.item); Label("Artist", ac.item); Picture("Image", ac.item, typeof(ReplacableImage));
        ac.main_tab = Node("main_tab", prefabs);
        Label("Title", ac.main_tab); Label("Artist", ac.main_tab); Label("Description", ac.main_tab);
        Press("ButtonDetails", ac.main_tab, "Details"); Picture("Image", ac.main_tab, typeof(ReplacableImage));
        ac.collectionItem = Node("collectionItem", prefabs, true, typeof(Button));
        Label("Title", ac.collectionItem); Label("Total", ac.collectionItem);
        ac.listTitleObject = Node("listTitleObject", prefabs);
        Label("Title", ac.listTitleObject);

        var login = ac.LoginScreen = Node("LoginScreen", null);
        ac.codeField = Label("Code", login);
        Press("Check", login, "Check", ac.InitToken);

        var listContent = Node("Content", null);
        ac.featuredVideoContainer = Node("Featured", listContent);
        ac.listTitleContainer = Node("ListTitle", listContent);
        ac.content = Node("Rows", listContent, true, typeof(LayoutElement));
        var menu = ac.MenuScreen = Scrolled("MenuScreen", listContent, typeof(ScrollingInteraction));
        ac.ListScrollinginteraction = menu.GetComponent<ScrollingInteraction>();
        var sorts = Node("Sort", menu);
        var arrows = new List<GameObject>();
        // The three sort buttons are named by the enum values, as "MenuScreen/Sort/NAME".
        foreach (var sort in new[] { SortControll.typeSort.DATE, SortControll.typeSort.NAME, SortControll.typeSort.PRICE })
        {
            var button = Press(sort.ToString(), sorts, sort.ToString());
            var control = button.AddComponent<SortControll>();
            control.actionController = ac;
            control.thisSort = sort;
            arrows.Add(control.arrowTop = Label("Up", button, "▲").gameObject);
            arrows.Add(control.arrowDown = Label("Down", button, "▼").gameObject);
        }
        // The arrows list is complete only after the loop, and each SortControll gets all six
        // arrows. includeInactive must be true, because MenuScreen starts inactive and false would
        // give an empty array.
        foreach (var sort in sorts.GetComponentsInChildren<SortControll>(true)) sort.allArrows = arrows.ToArray();

        var nav = Node("Nav", null);
        string[] tabs = { "Home", "Films", "Rentals", "Library", "Collections", "Settings" };
        ac.menuButtons = tabs.Select((tab, i) =>
        {
            var button = Node(tab, nav, true, typeof(Button));
            Picture("Image", button).SetActive(false);
            Label("Text", button, tab);
            // Indexes 0 to 3 (Home, Films, Rentals, Library) call menuControll with that index.
            // Index 4, Collections, calls ShowCollections, and index 5, Settings, calls
            // OpenSettings.
            button.GetComponent<Button>().onClick.AddListener(i < 4 ? () => ac.menuControll(i) : i == 4 ? ac.ShowCollections : ac.OpenSettings);
            return button;
        }).ToArray();

        var collectionContent = ac.collectionContent = Node("Content", null, true, typeof(LayoutElement));
        ac.CollectionsScreen = Scrolled("CollectionsScreen", collectionContent);

        var detailsContent = Node("Content", null, true, typeof(ContentSizeFitter));
        var details = ac.detailsTabContainer = Node("Details", detailsContent, true, typeof(ContentSizeFitter));
        var left = Node("Left", details);
        Picture("Image", left);
        var gallery = Node("Gallery", left);
        // Six gallery pictures, Photo0 to Photo5, are each also a Button. Their images are added
        // to detailsImagesList in that order.
        for (int i = 0; i < 6; i++) ac.detailsImagesList.Add(Picture("Photo" + i, gallery, typeof(Button)).GetComponent<Image>());
        var right = Node("Right", details, true, typeof(ContentSizeFitter));
        foreach (var name in new[] { "Title", "Description", "Author" }) Label(name, right);
        Node("Biography Divider", right);
        Label("Biography Title", right, "Biography"); Label("Biography", right);
        Label("Credits Title", right, "Credits"); Label("Credits", right);
        ac.playVideoButton = Press("Play", right, "Play");
        ac.addAndPlayButton = Press("AddAndPlay", right, "Add and play");
        ac.removeFromLibraryButton = Press("Remove", right, "Remove from library");
        ac.RentInfo = Label("RentInfo", right, "Bought in your group: ask for it to be unlocked").gameObject;
        var detailsScreen = ac.DetailsScreen = Scrolled("DetailsScreen", detailsContent, typeof(ScrollingInteraction));
        ac.DetailsScrollingInteraction = detailsScreen.GetComponent<ScrollingInteraction>();
        ac.PrevVideoButton = Press("Prev", detailsScreen, "<").GetComponent<Button>();
        ac.NextVideoButton = Press("Next", detailsScreen, ">").GetComponent<Button>();
        // Both scrolling interactions share the dot that the "pointer" action moves.
        ac.DetailsScrollingInteraction.PointerDot = ac.ListScrollinginteraction.PointerDot = pointerDot;

        var helper = root.AddComponent<ControllerHelper>();
        helper.MenuContainer = menu;
        helper.DetailsContainer = detailsScreen;

        var settings = ac.SettingsScreen = Node("SettingsScreen", null, false);
        // The Text is added before SetAppVersion in the same AddComponent call, so it is already
        // present when that script runs.
        Node("Version", settings, true, typeof(Text), typeof(SetAppVersion));
        Press("Logout", settings, "Logout", ac.Logout);
        Press("Quit", settings, "Quit", ac.QuitApplication);

        var videoScreen = ac.VideoScreen = Node("VideoScreen", null, false);
        var vc = videoControl = videoScreen.AddComponent<VideoControl>();
        var dm = downloadManager = Node("DownloadManager", null).AddComponent<DownloadManager>();
        vc.actionController = ac;
        vc.downloadManager = dm;
        // VideoControl and DownloadManager point at each other, and the pause buttons below are
        // shared by both.
        dm.videoControl = vc;
        var sphere = Node("Sphere", videoScreen, true, typeof(VideoPlayer), typeof(Renderer));
        dm.sphere = sphere.GetComponent<VideoPlayer>();
        // Show prints the renderer's material name in the video line, so these three names tell
        // which material is in use.
        vc.SIDE = new Material("SIDE"); vc.UNDER = new Material("UNDER"); vc.VR = new Material("VR");
        var pause = dm.pauseMenu = Node("Pause", videoScreen, false);
        dm.PlayButton = vc.PlayButton = Press("PlayFile", pause, "Play (downloaded)", vc.PlayVideo);
        // Both play buttons call the same PlayVideo.
        dm.PlayButtonStream = vc.PlayButtonStream = Press("PlayStream", pause, "Play", vc.PlayVideo);
        vc.hqSprite = Blank("hq_on");
        vc.hq_off = Blank("hq_off");
        vc.HQButton = Press("HQ", pause, "HQ", vc.ChangeQualityTask);
        // The HQ button starts with the hq_off sprite, which Show prints as "[image hq_off
        // 64x64]".
        vc.HQButton.AddComponent<Image>().sprite = vc.hq_off;
        dm.downloadButton = vc.downloadButton = Press("Download", pause, "Download");
        dm.deleteButton = vc.deleteButton = Press("Delete", pause, "Delete download");
        Press("Close", pause, "Close", ac.CloseVideoAsync);
        Press("Return", pause, "Menu", ac.ReturnMenu);
        vc.TimeStart = Label("TimeStart", pause, "00:00");
        vc.TimeEnd = Label("TimeEnd", pause, "00:00");
        var slider = Node("Slider", pause, true, typeof(Slider), typeof(SliderOnPointerUp));
        vc.slider = slider.GetComponent<Slider>();
        slider.GetComponent<SliderOnPointerUp>().videoControl = vc;
        vc.Loading = Label("Loading", videoScreen, "Loading…").gameObject;
        vc.Loading.SetActive(false);
        var end = vc.EndVideo = Node("EndVideo", videoScreen, false);
        // Each end-screen button hides EndVideo before closing or going back to the menu.
        Press("Close", end, "Close", () => { end.SetActive(false); ac.CloseVideoAsync(); });
        Press("Return", end, "Menu", () => { end.SetActive(false); ac.ReturnMenu(); });
        var downloading = dm.downloadMenu = Node("DownloadMenu", videoScreen, false);
        dm.downloadProgress = Label("Progress", downloading, "0%");
        Press("Cancel", downloading, "Cancel", dm.CancelDownload);
    }
}
