/*
 * Drives a VR video catalog as one persistent MonoBehaviour: device pairing and API key handling,
 * the video grid and collections, the details page and the hand-off to VideoControl for playback.
 * Start checks a stored key with the server or, without one, shows a generated code that InitToken
 * later trades for a key. InitMenu then prunes local video files and fills the grid.
 * UpdateListData and OpenDetails share state: catalogType, isCollection, collectionId and
 * sortCurrent pick the list request, and lastData keeps the latest list for next/previous
 * navigation. shouldShowFeaturedVideo is used up by the first featured video that a refresh meets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Networking;
using System;
using System.Linq;
using System.Threading.Tasks;

public class ActionController : MonoBehaviour
{
    /// <summary>
    /// Used only by UpdateLocalStorage, to find the folder whose video files are pruned.
    /// </summary>
    AndroidInternalStorage internalStorage;

    public static string urlFiles = "https://videoportal.example";
    /// <summary>
    /// urlApi is built from urlFiles once, when the static fields initialise, so assigning urlFiles
    /// later does not change urlApi; setImage still reads urlFiles directly for image paths.
    /// </summary>
    public static string urlApi = urlFiles + "/api/";

    public GameObject Background;
    /// <summary>
    /// Set by the first Awake; any later copy destroys its own GameObject.
    /// </summary>
    public static ActionController instance;
    private List<GameObject> objectsList = new List<GameObject>();

    [Header("Environment")]
    public GameObject Arrows;

    [Header("Login")]
    public GameObject LoginScreen;

    [Header("Menu")]
    public GameObject MenuScreen;

    [Header("Video")]
    public GameObject VideoScreen;

    [Header("Collection")]
    public GameObject CollectionsScreen;

    [Header("Settings")]
    public GameObject SettingsScreen;

    public Material VideoMatNone;
    public Material VideoMatSide;
    public Material VideoMatOver;

    [Header("Details")]
    public GameObject DetailsScreen;
    public GameObject content;
    public GameObject collectionContent;
    public GameObject featuredVideoContainer;
    public GameObject detailsTabContainer;
    public GameObject listTitleContainer;
    public Button NextVideoButton;
    public Button PrevVideoButton;
    /// <summary>
    /// Hold the listeners that OpenDetails last attached to the next and previous buttons; each
    /// OpenDetails call clears the buttons and replaces both.
    /// </summary>
    UnityAction nextButtonCallback;
    UnityAction backButtonCallback;
    /// <summary>
    /// Gallery slots on the details page. Each needs a Button, because OpenDetails clears its
    /// listeners and setImage with details true binds it to show the slot's sprite as the main
    /// image.
    /// </summary>
    public List<Image> detailsImagesList = new List<Image>();

    public ScrollingInteraction DetailsScrollingInteraction;
    public ScrollingInteraction ListScrollinginteraction;
    /// <summary>
    /// Grid and featured click handlers test this and ignore a click while either scroll view is
    /// scrolling.
    /// </summary>
    private bool _isUserScrolling => DetailsScrollingInteraction.isScrolling || ListScrollinginteraction.isScrolling;

    public GameObject LeftController;
    public GameObject RightController;

    [Header("Code")]
    public Text codeField;
    public Sprite noImage;

    /// <summary>
    /// Pairing code shown on the login screen; set only in InitLogin and sent by both GetToken and
    /// CheckAcess, so InitToken uses the code from the last InitLogin.
    /// </summary>
    private string code;

    public GameObject row;
    public GameObject item;
    public GameObject main_tab;

    public GameObject collectionItem;
    public GameObject listTitleObject;

    /// <summary>
    /// Id of the video last started; CloseVideoAsync reopens its details.
    /// </summary>
    private int lastPlayId = 0;
    /// <summary>
    /// Menu index chosen in menuControll; sent as the type parameter of video_list and used by
    /// ReturnMenu to highlight the button again. Only 0 turns on the featured tab.
    /// </summary>
    private int catalogType = 0;
    /// <summary>
    /// Once true, refreshes from ReturnMenu and ChangeSort keep requesting the collection's videos
    /// until menuControll sets it back to false.
    /// </summary>
    private bool isCollection = false;
    private int collectionId = 0;
    private bool shouldShowFeaturedVideo = false;
    private CollectionObject selectedCollection = null;

    /// <summary>
    /// The value goes into the query string by name, not number: ChangeSort(3) sends
    /// sort=NAME_DESC.
    /// </summary>
    public enum videoSort
    {
        DATE,//0
        DATE_DESC,//1
        NAME,//2
        NAME_DESC,//3
        PRICE,//4
        PRICE_DESC//5
    }

    public videoSort sortCurrent = videoSort.DATE;

    /// <summary>
    /// Latest list parsed by UpdateListData or UpdateLocalStorage; ClickNextVideo, ClickPrevVideo
    /// and OpenDetails look up positions in whichever was loaded last.
    /// </summary>
    private VideosObject lastData;
    public GameObject OVR;
    /// <summary>
    /// Indexed by menu number; ShowCollections highlights index 4 and OpenSettings index 5. Each
    /// entry needs children named Image and Text.
    /// </summary>
    public GameObject[] menuButtons;
    public GameObject preloader;

    public GameObject playVideoButton;
    public GameObject addAndPlayButton;
    public GameObject removeFromLibraryButton;
    public GameObject RentInfo;


    void Awake()
    {
        internalStorage = new AndroidInternalStorage();
        // LoginScreen starts hidden; it is shown again only through InitLogin.
        LoginScreen.SetActive(false);

        // The first instance becomes the shared one; any later copy destroys its GameObject.
        if (instance == null)
            instance = this;
        else
            Destroy(this.gameObject);

        DontDestroyOnLoad(this.gameObject);
    }

    void Update()
    {
        // Get is true on every frame a trigger is held, so TryToCallMenu runs on each of those
        // frames and acts only while VideoControl reports playing and not paused.
        if (OVRInput.Get(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.Active) || OVRInput.Get(OVRInput.Button.SecondaryIndexTrigger, OVRInput.Controller.Active))
            TryToCallMenu();
    }

    void TryToCallMenu()
    {
		if (VideoScreen.GetComponent<VideoControl>().videoOnPause == false && VideoScreen.GetComponent<VideoControl>().videoIsPlaying == true)
		{
			VideoScreen.GetComponent<VideoControl>().PauseVideo();
			// Restores the camera rig's normal scale along with the pause.
			DisableTracking(false);
		}
    }

    /// <summary>
    /// Switches to a catalog list: menu is both the index into menuButtons and the catalogType sent
    /// to the server. For example, menuControll(0) highlights the first button, requests type=0 and
    /// allows a featured tab, while menuControll(2) requests type=2 with none. It also leaves
    /// collection mode.
    /// </summary>
    public async void menuControll(int menu)
    {
        MenuScreen.SetActive(true);
        DetailsScreen.SetActive(false);
        CollectionsScreen.SetActive(false);
        SettingsScreen.SetActive(false);

        //reset buttons
        foreach (GameObject child in menuButtons)
        {
            child.transform.Find("Image").gameObject.SetActive(false);
            // Every button is reset before the chosen one is greyed and marked, so only one stays
            // highlighted.
            child.transform.Find("Text").GetComponent<Text>().color = new Color(255, 255, 255);
        }

        menuButtons[menu].transform.Find("Text").GetComponent<Text>().color = Color.gray;
        menuButtons[menu].transform.Find("Image").gameObject.SetActive(true);

        catalogType = menu;
        isCollection = false;
        shouldShowFeaturedVideo = catalogType == 0 ? true : false;

		await UpdateListData();
    }

    /// <summary>
    /// Lists collections as tiles, four per row, each opening that collection's videos. Old tiles
    /// are destroyed first; offline or on a failed request the panel stays empty and the preloader
    /// is hidden at the end.
    /// </summary>
    public async void ShowCollections()
    {
        MenuScreen.SetActive(false);
        DetailsScreen.SetActive(false);
        SettingsScreen.SetActive(false);
        CollectionsScreen.SetActive(true);
		shouldShowFeaturedVideo = false;

        //reset buttons
        foreach (GameObject child in menuButtons)
        {
            child.transform.Find("Image").gameObject.SetActive(false);
            child.transform.Find("Text").GetComponent<Text>().color = new Color(255, 255, 255);
        }

        menuButtons[4].transform.Find("Text").GetComponent<Text>().color = Color.gray;
        menuButtons[4].transform.Find("Image").gameObject.SetActive(true);

        preloader.SetActive(true);

        foreach (Transform child in collectionContent.transform)
        {
            Destroy(child.gameObject);
        }

        //Start requesting to server
        if (Application.internetReachability != NetworkReachability.NotReachable)
        {
            using UnityWebRequest www = new UnityWebRequest(urlApi + "get_collections?token=" + ApiKey.GetApiKey(), "GET");
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Accept", "application/json");
            await www.SendWebRequest();

            // Only a 200 response is parsed; any other code leaves the panel empty.
            if (!www.isNetworkError && www.responseCode == 200)
            {
				// JsonUtility cannot parse a top-level array, so the response array is wrapped as
				// the collections field of an object.
				var colectionList = JsonUtility.FromJson<CollectionsObject>("{\"collections\":" + www.downloadHandler.text + "}");

				GameObject tabContainer = null;
				int countTab = 0;

				foreach (CollectionObject collection in colectionList.collections)
				{
					// countTab cycles from 0 to 3 and a new row starts whenever it is 0; with 9
					// collections the rows hold 4, 4 and 1 tiles.
					if (countTab == 0)
						tabContainer = Instantiate(row, collectionContent.transform);

					if (tabContainer)
					{
						GameObject nextContainer = Instantiate(collectionItem, tabContainer.transform);

						nextContainer.transform.Find("Title").GetComponent<Text>().text = collection.title;

						nextContainer.transform.Find("Total").GetComponent<Text>().text = string.Format("{0} Videos", collection.video_count);
						nextContainer.GetComponent<Button>().onClick.RemoveAllListeners();
						// The lambda captures the loop's collection, so each tile opens its own
						// one.
						nextContainer.GetComponent<Button>().onClick.AddListener(()=> {
							OpenCollection(collection);
						});

						countTab++;
						if (countTab == 4)
							countTab = 0;
					}
				}
            }
        }

        collectionContent.GetComponent<LayoutElement>().flexibleHeight = 1;
        collectionContent.GetComponent<LayoutElement>().flexibleHeight = 0;
        preloader.SetActive(false);
    }

    /// <summary>
    /// Puts UpdateListData into collection mode: collectionId selects the request,
    /// selectedCollection supplies the heading, and no featured tab is shown.
    /// </summary>
    public async void OpenCollection(CollectionObject collection)
    {
		isCollection = true;
		collectionId = collection.id;
		shouldShowFeaturedVideo = false;
        selectedCollection = collection;

        LoginScreen.SetActive(false);
        DetailsScreen.SetActive(false);
        MenuScreen.SetActive(true);
        CollectionsScreen.SetActive(false);
        SettingsScreen.SetActive(false);
		await UpdateListData();
    }

    public void OpenSettings()
    {
        MenuScreen.SetActive(false);
        DetailsScreen.SetActive(false);
        CollectionsScreen.SetActive(false);
        SettingsScreen.SetActive(true);

        //reset buttons
        foreach (GameObject child in menuButtons)
        {
            child.transform.Find("Image").gameObject.SetActive(false);
            child.transform.Find("Text").GetComponent<Text>().color = new Color(255, 255, 255);
        }

        menuButtons[5].transform.Find("Text").GetComponent<Text>().color = Color.gray;
        menuButtons[5].transform.Find("Image").gameObject.SetActive(true);
    }

    /// <summary>
    /// Moves to the next video in lastData, wrapping to the first after the last. With 5 videos and
    /// _id at index 4, index 0 opens. An id not in lastData gives -1 from FindIndex, which also
    /// opens the first video.
    /// </summary>
    public void ClickNextVideo(int _id)
    {
        int currentIndex = System.Array.FindIndex(lastData.videos, t => t.id == _id);
		
		if (currentIndex < lastData.videos.Length - 1)
			OpenDetails(lastData.videos[currentIndex + 1].id);
		else
			OpenDetails(lastData.videos[0].id);
    }

    /// <summary>
    /// Moves to the previous video, wrapping from the first to the last. OpenDetails hides this
    /// button at index 0 and the next button at the last index, so the wrapping branches only run
    /// when these methods are called by other means.
    /// </summary>
    public void ClickPrevVideo(int _id)
    {
        int currentIndex = System.Array.FindIndex(lastData.videos, t => t.id == _id);
		if (currentIndex != 0)
			OpenDetails(lastData.videos[currentIndex - 1].id);
		else
			OpenDetails(lastData.videos[lastData.videos.Length - 1].id);
    }

    /// <summary>
    /// Leaves playback for the list: stops the video, brings back the environment and camera scale,
    /// and refreshes with the current catalogType, sort and collection mode.
    /// </summary>
    public async void ReturnMenu()
    {
        VideoScreen.GetComponent<VideoControl>().StopVideo();

        Arrows.SetActive(true);
        Background.SetActive(true);
        DisableTracking(false);
        VideoScreen.SetActive(false);

        MenuScreen.SetActive(true);
        DetailsScreen.SetActive(false);
        CollectionsScreen.SetActive(false);
        SettingsScreen.SetActive(false);

        //reset buttons
        foreach (GameObject child in menuButtons)
        {
            child.transform.Find("Image").gameObject.SetActive(false);
            child.transform.Find("Text").GetComponent<Text>().color = new Color(255, 255, 255);
        }

        // In collection mode this still highlights the catalogType button chosen last.
        menuButtons[catalogType].transform.Find("Text").GetComponent<Text>().color = Color.gray;
        menuButtons[catalogType].transform.Find("Image").gameObject.SetActive(true);

		await UpdateListData();
    }

    public void Start()
    {
        // A stored key is first checked with the server; without one the pairing screen is shown.
        if (ApiKey.IssetApiKey())
            InitLoginCheckAsync();
        else
            InitLogin();
    }

    /// <summary>
    /// Shows a new pairing code and registers it with the device serial number; the key itself is
    /// fetched later by InitToken.
    /// </summary>
    async void InitLogin()
    {
        LoginScreen.SetActive(true);

        code = CodeGenerate.GetCode();
        this.codeField.text = code;

        await GetToken();
    }

    /// <summary>
    /// Asks the server for the key issued to the current code; it can be run again until a key
    /// arrives.
    /// </summary>
    public async void InitToken()
    {
        await CheckAcess();
    }

    private async Task GetToken()
    {
        WWWForm form = new WWWForm();
        form.AddField("code", code);
        form.AddField("serial_number", SystemInfo.deviceUniqueIdentifier);

        using (UnityWebRequest www = UnityWebRequest.Post(urlApi + "auth_devices/store", form))
        {
            await www.SendWebRequest();

            // A failure is only printed; the login screen stays up with the same code.
            if (www.isNetworkError || www.isHttpError)
                print(www.error);
        }
    }

    private async Task CheckAcess()
    {
        WWWForm form = new WWWForm();
        form.AddField("code", code);
        form.AddField("serial_number", SystemInfo.deviceUniqueIdentifier);


        using (UnityWebRequest www = UnityWebRequest.Post(urlApi + "auth_devices/get_api_key", form))
        {
            await www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
            {
                print(www.error);
            }
            else
            {
                // The response is read as an array whose first element holds api_key. The key's
                // string form keeps its JSON quotes, which are stripped before storing. If no key
                // gets stored, the menu is not opened and InitToken can be tried again.
                var response = OVRSimpleJSON.JSON.Parse(www.downloadHandler.text);

                if (response[0]["api_key"])
                    ApiKey.SetApiKey(response[0]["api_key"].ToString().Replace("\"", string.Empty));

                if (ApiKey.IssetApiKey())
                    InitMenu();
            }
        }
    }

    private async Task CheckApiKeyAsync()
    {
        WWWForm form = new WWWForm();
        form.AddField("api_key", ApiKey.GetApiKey());

        using (UnityWebRequest www = UnityWebRequest.Post(urlApi + "auth_devices/check_api_key", form))
        {
            await www.SendWebRequest();

            // Any network or HTTP error counts as an invalid key: the key is deleted and pairing
            // starts over with a new code.
            if (www.isNetworkError || www.isHttpError)
            {
                ApiKey.DeleteApiKey();
                InitLogin();
            }
            else
            {
                InitMenu();
            }
        }
    }

    async void InitLoginCheckAsync()
    {
        await CheckApiKeyAsync();
    }

    /// <summary>
    /// Prunes local video files before the first list is built, and enables the featured tab for
    /// that first refresh.
    /// </summary>
    async void InitMenu()
    {
        await UpdateLocalStorage();

        LoginScreen.SetActive(false);
        DetailsScreen.SetActive(false);
        MenuScreen.SetActive(true);
        CollectionsScreen.SetActive(false);
        SettingsScreen.SetActive(false);
        shouldShowFeaturedVideo = true;

        await UpdateListData();
    }

    public async void ChangeSort(int type)
    {
        sortCurrent = (videoSort)type;
        await UpdateListData();
    }

    /// <summary>
    /// Rebuilds the grid from the server for the current mode. Old tiles and their loaded textures
    /// are destroyed first. The list is then requested, split into an optional featured video and
    /// the rest, and laid out four per row. Image loads are awaited one at a time, so the preloader
    /// stays up until every tile has its picture. Offline, the grid is left empty.
    /// </summary>
    private async Task UpdateListData()
    {
        preloader.SetActive(true);
        objectsList.Clear();

        foreach (Transform child in content.transform)
        {
            //destroy all sprites in content
            var images = child.GetComponentsInChildren<Image>(true);
            foreach (var image in images)
            {
                // Only images marked ReplacableImage have their textures destroyed, the shared
                // noImage one aside; other images keep their sprites.
                if (image.sprite.texture && image.sprite != noImage && image.gameObject.GetComponent<ReplacableImage>())
                {
                    Destroy(image.sprite.texture);
                }
            }
            Destroy(child.gameObject);
        }

        // The featured tab's textures are destroyed in the same way as the grid's.
        foreach (Transform child in featuredVideoContainer.transform)
        {
            var images = child.GetComponentsInChildren<Image>(true);
            foreach (var image in images)
            {
                if (image.sprite.texture && image.sprite != noImage && image.gameObject.GetComponent<ReplacableImage>())
                {
                    Destroy(image.sprite.texture);
                }
            }
            Destroy(child.gameObject);
        }

        // Collection headings hold no loaded textures, so they are only destroyed.
        foreach (Transform child in listTitleContainer.transform)
        {
            Destroy(child.gameObject);
        }

        if (Application.internetReachability != NetworkReachability.NotReachable)
        {

            UnityWebRequest www;
            //Start requesting to server
            if (isCollection)
            {
                // sortCurrent is appended by name, for example sort=PRICE.
                www = new UnityWebRequest(urlApi + "get_collection_videos?token=" + ApiKey.GetApiKey() + "&collection_id=" + collectionId + "&sort=" + sortCurrent, "GET");
            }
            else
            {
                www = new UnityWebRequest(urlApi + "video_list?token=" + ApiKey.GetApiKey() + "&type=" + catalogType + "&sort=" + sortCurrent, "GET");
            }

            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Accept", "application/json");
            await www.SendWebRequest();

            // Only a 200 response is parsed; any other code leaves the list empty.
            if (!www.isNetworkError && www.responseCode == 200)
            {
                // Replaces lastData with this list, so next/previous navigation on the details
                // page follows the grid order. The array is wrapped in an object for JsonUtility.
                lastData = JsonUtility.FromJson<VideosObject>("{\"videos\":" + www.downloadHandler.text + "}");
                int countTab = 0;
                GameObject tabContainer = null;
                VideoObject featuredVideo = null;
                var videoArray = new List<VideoObject>();
                foreach (VideoObject video in lastData.videos)
                {
                    // Only the first featured video takes the featured slot, because the flag is
                    // then cleared. With featured videos A and B followed by C, A is shown large
                    // and B and C go into the grid. Later refreshes show no featured slot until
                    // menuControll(0) or InitMenu sets the flag again.
                    if (video.isFeatured && shouldShowFeaturedVideo)
                    {
                        featuredVideo = video;
                        shouldShowFeaturedVideo = false;
                    } else {
                        videoArray.Add(video);
                    }
                }

                // The heading area and the grid are built only when at least one video remains
                // outside the featured slot.
                if (videoArray.Count > 0)
                {
                    //if there is a featured video, add it in the featured container
                    if (featuredVideo != null)
                    {
                        featuredVideoContainer.SetActive(true);
                        listTitleContainer.SetActive(false);

                        var featuredVideoTab = Instantiate(main_tab, featuredVideoContainer.transform);
                        featuredVideoTab.transform.Find("Title").GetComponent<Text>().text = featuredVideo.title;
                        featuredVideoTab.transform.Find("Artist").GetComponent<Text>().text = featuredVideo.artist_first_name + " " + featuredVideo.artist_second_name;
                        featuredVideoTab.transform.Find("Description").GetComponent<Text>().text = featuredVideo.description;
                        featuredVideoTab.transform.Find("ButtonDetails").GetComponent<Button>().onClick.RemoveAllListeners();

                        // featuredVideo is captured, so the button opens that video whatever state
                        // later refreshes change.
                        featuredVideoTab.transform.Find("ButtonDetails").GetComponent<Button>().onClick.AddListener(() => {
                            if (!_isUserScrolling)
                                OpenDetails(featuredVideo.id);
                        });

                        if (featuredVideo.photos != "")
                        {
                            // photos is an array held as text; clearString splits it and the first
                            // path becomes the tile picture.
                            await setImage(clearString(featuredVideo.photos)[0], featuredVideoTab.transform.Find("Image").GetComponent<Image>(), false);
                        }
                        else
                        {
                            featuredVideoTab.transform.Find("Image").GetComponent<Image>().sprite = noImage;
                        }
                    } else if (isCollection && selectedCollection != null) {
                        //show title for collections
                        featuredVideoContainer.SetActive(false);
                        listTitleContainer.SetActive(true);

                        // Collection mode without a featured video shows the collection's title as
                        // the heading.
                        var listTitle = Instantiate(listTitleObject, listTitleContainer.transform);
                        listTitle.transform.Find("Title").GetComponent<Text>().text = selectedCollection.title;
                    } else {
                        featuredVideoContainer.SetActive(false);
                        listTitleContainer.SetActive(false);
                    }

                    foreach (VideoObject video in videoArray)
                    {
                        // Same four-per-row layout as ShowCollections: the fifth video starts a
                        // second row.
                        if (countTab == 0)
                            tabContainer = Instantiate(row, content.transform);

						if (tabContainer)
						{
							GameObject tab = Instantiate(item, tabContainer.transform);
							tab.transform.Find("Text").GetComponent<Text>().text = video.title;
							tab.transform.Find("Artist").GetComponent<Text>().text = video.artist_first_name + " " + video.artist_second_name;
							tab.GetComponent<Button>().onClick.RemoveAllListeners();
							tab.GetComponent<Button>().onClick.AddListener(() => {
								if (!_isUserScrolling)
									OpenDetails(video.id);
							});

							if (video.photos != "")
							{
								await setImage(clearString(video.photos)[0], tab.transform.Find("Image").GetComponent<Image>(), false);
							}
							else
							{
								tab.transform.Find("Image").GetComponent<Image>().sprite = noImage;
							}

							countTab++;
							if (countTab == 4)
								countTab = 0;
						}
                    }
                }
            }
            // The request is disposed here because it is not declared with using.
            www.Dispose();
        }

        content.GetComponent<LayoutElement>().flexibleHeight = 1;
        content.GetComponent<LayoutElement>().flexibleHeight = 0;
        preloader.SetActive(false);
    }

    /// <summary>
    /// Reports one view of videoId; the result is only logged and playback does not wait for it.
    /// </summary>
    private IEnumerator TrackVideoView(int videoId)
    {
        WWWForm form = new WWWForm();
        form.AddField("token", ApiKey.GetApiKey());
        form.AddField("video_id", videoId);

        using (UnityWebRequest www = UnityWebRequest.Post(urlApi + "track_video_view", form))
        {
            yield return www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
            {
                Debug.Log(www.error);
            }
            else
            {
                Debug.Log("Form upload complete!");
            }
        }
    }

    ///*   DETAILS PAGE   */

    async void OpenDetails(int id)
    {
        // Shows the details page for id. It clears the previous page, fetches the video, fills the
        // texts, picks which of play, add-and-play, remove and rent info to show, rebinds the
        // buttons to this video, then loads the photos. The screens switch before the first await,
        // so the page appears at once, also when called from CloseVideoAsync or after a removal.
        MenuScreen.SetActive(false);
        DetailsScreen.SetActive(true);
        CollectionsScreen.SetActive(false);
        SettingsScreen.SetActive(false);

        preloader.SetActive(true);

        // All action buttons and the rent note start hidden; only the matching branch below shows
        // some of them.
        playVideoButton.SetActive(false);
        addAndPlayButton.SetActive(false);
        removeFromLibraryButton.SetActive(false);
        RentInfo.SetActive(false);

        foreach (Image child in detailsImagesList)
        {
            // Any texture on a gallery slot but the shared noImage one is destroyed before the slot
            // is reset to noImage.
            if (child.sprite.texture && child.sprite != noImage)
            {
                //destroy all sprites in object
                Destroy(child.sprite.texture);
            }
            // Slots are reset and hidden here; the photo loop further down shows only those that
            // get a photo.
            child.sprite = noImage;
            child.gameObject.SetActive(false);
            child.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
        }

        using UnityWebRequest www = new UnityWebRequest(urlApi + "get_video?token=" + ApiKey.GetApiKey() + "&id=" + id, "GET");
        www.downloadHandler = new DownloadHandlerBuffer();
        www.SetRequestHeader("Content-Type", "application/json");
        www.SetRequestHeader("Accept", "application/json");
        await www.SendWebRequest();

        // A failed request leaves the details as they are and only takes the preloader away.
        if (www.isNetworkError || www.responseCode != 200)
        {
            preloader.SetActive(false);
            return;
        }

        // get_video returns an array; its first element is this video.
        VideoObject data = JsonUtility.FromJson<VideosObject>("{\"videos\":" + www.downloadHandler.text + "}").videos[0];
        data.biography = data.biography ?? "";
        // The credit and biography objects are switched back on each time, because a previous
        // video without them may have hidden them.
        detailsTabContainer.transform.Find("Right/Credits").gameObject.SetActive(true);
        detailsTabContainer.transform.Find("Right/Credits Title").gameObject.SetActive(true);
        detailsTabContainer.transform.Find("Right/Biography Divider").gameObject.SetActive(true);
        detailsTabContainer.transform.Find("Right/Biography Title").gameObject.SetActive(true);
        detailsTabContainer.transform.Find("Right/Biography").gameObject.SetActive(true);

        detailsTabContainer.transform.Find("Right/Title").GetComponent<Text>().text = data.title;
        detailsTabContainer.transform.Find("Right/Description").GetComponent<Text>().text = data.description;
        detailsTabContainer.transform.Find("Right/Author").GetComponent<Text>().text = "Artist: " + data.artist_first_name + " " + data.artist_second_name;
        detailsTabContainer.transform.Find("Right/Biography").GetComponent<Text>().text = data.biography;
        detailsTabContainer.transform.Find("Right/Credits").GetComponent<Text>().text = data.credits;

        // biography was coalesced to an empty string above, so this Length check also covers a
        // missing biography.
        if (data.biography.Length == 0)
        {
            detailsTabContainer.transform.Find("Right/Biography Divider").gameObject.SetActive(false);
            detailsTabContainer.transform.Find("Right/Biography Title").gameObject.SetActive(false);
            detailsTabContainer.transform.Find("Right/Biography").gameObject.SetActive(false);
        }

        if (data.credits.Length == 0)
        {
            detailsTabContainer.transform.Find("Right/Credits").gameObject.SetActive(false);
            detailsTabContainer.transform.Find("Right/Credits Title").gameObject.SetActive(false);
        }

        // Button sets by case: status 1 or 2 shows play and remove, except type 1 for user_type 3
        // when not unlocked, which hides remove. Status 4 shows play and remove, except type 1 for
        // user_type 3 when not unlocked, which shows remove and the rent note. Any other status
        // offers add-and-play for type 1 or 2, or only the rent note in that same type 1 case. A
        // type other than 1 or 2 with a status other than 1 or 2 shows nothing.
        if (data.purchase_status == "1" || data.purchase_status == "2")
        {
            //View is added to designer's account or avaiable globaly
            playVideoButton.SetActive(true);
            addAndPlayButton.SetActive(false);
            RentInfo.SetActive(false);
            
            
            if (data.user_type == 3 && data.isUnlocked == false && data.type == 1)
            {
                //Designer don't allow to delete bought video
                removeFromLibraryButton.SetActive(false);
            }
            else
            {
                removeFromLibraryButton.SetActive(true);
            }
        } else if (data.purchase_status == "4" && data.type == 1)
        {
            //Defaultly rented video
            if (data.user_type == 3 && data.isUnlocked == false)
            {
                //Video bought by someone in designer group
                playVideoButton.SetActive(false);
                addAndPlayButton.SetActive(false);
                removeFromLibraryButton.SetActive(true);
                RentInfo.SetActive(true);
            }
            else
            {
                playVideoButton.SetActive(true);
                addAndPlayButton.SetActive(false);
                removeFromLibraryButton.SetActive(true);
                RentInfo.SetActive(false);
            }
        } else if (data.purchase_status == "4" && data.type == 2)
        {
            //Rented video
            playVideoButton.SetActive(true);
            addAndPlayButton.SetActive(false);
            removeFromLibraryButton.SetActive(true);
            RentInfo.SetActive(false);
        } else {
            if (data.type == 1)
            {
                if (data.user_type == 3 && data.isUnlocked == false)
                {
                    //Video bought by someone in designer group
                    playVideoButton.SetActive(false);
                    addAndPlayButton.SetActive(false);
                    removeFromLibraryButton.SetActive(false);
                    RentInfo.SetActive(true);
                }
                else
                {
                    //Default video, buyen available
                    playVideoButton.SetActive(false);
                    addAndPlayButton.SetActive(true);
                    removeFromLibraryButton.SetActive(false);
                    RentInfo.SetActive(false);
                }
            } else if (data.type == 2)
            {
                playVideoButton.SetActive(false);
                addAndPlayButton.SetActive(true);
                removeFromLibraryButton.SetActive(false);
                RentInfo.SetActive(false);
            }
        }

        // Listeners are cleared before rebinding, so each button acts only on the video loaded
        // last; the lambdas capture data.
        addAndPlayButton.GetComponent<Button>().onClick.RemoveAllListeners();
        addAndPlayButton.GetComponent<Button>().onClick.AddListener(() => {
            AddAndPlayAsync(data.id.ToString());
        });

        removeFromLibraryButton.GetComponent<Button>().onClick.RemoveAllListeners();
        removeFromLibraryButton.GetComponent<Button>().onClick.AddListener(() => {
            RemoveVideoFromLibrary(data.id.ToString());
        });

        playVideoButton.GetComponent<Button>().onClick.RemoveAllListeners();
        playVideoButton.GetComponent<Button>().onClick.AddListener(() => {
            // Passes the quality value and both formats to OpenVideoAsync as strings.
            OpenVideoAsync(data.id.ToString(), data.hq, data.video_format.ToString(),data.video_format_hq.ToString());
        });

        // The position in lastData decides the arrows: index 0 hides previous and the last index
        // hides next. An id missing from a non-empty list gives -1, which hides previous and shows
        // next.
        int index = System.Array.FindIndex(lastData.videos, t => t.id == data.id);

        PrevVideoButton.gameObject.SetActive(index > 0);
        NextVideoButton.gameObject.SetActive(index < lastData.videos.Length - 1);

        if (data.photos != "")
        {
            // The first photo goes to the main image, and the loop below loads it again into slot
            // 0. With 7 photos and 5 slots, slots 0 to 4 are filled and the last two photos are
            // not shown.
            await setImage(clearString(data.photos)[0], detailsTabContainer.transform.Find("Left/Image").GetComponent<Image>(), false);

            int count = 0;
            foreach (string photoUrl in clearString(data.photos).Take(detailsImagesList.Count))
            {
                // Gallery slots are filled in photo order, one slot for each photo, as far as the
                // slots go.
                await setImage(photoUrl, detailsImagesList[count], true);
                detailsImagesList[count].gameObject.SetActive(true);
                count++;
            }
        }
        else
        {
            detailsTabContainer.transform.Find("Left/Image").GetComponent<Image>().sprite = noImage;
        }

        NextVideoButton.onClick.RemoveAllListeners();
        nextButtonCallback = new UnityAction(() => ClickNextVideo(data.id));
        NextVideoButton.onClick.AddListener(nextButtonCallback);

        PrevVideoButton.onClick.RemoveAllListeners();
        backButtonCallback = new UnityAction(() => ClickPrevVideo(data.id));
        PrevVideoButton.onClick.AddListener(backButtonCallback);

        // Each ContentSizeFitter is switched off and back on after a one-millisecond await, from
        // Right outward to the container's parent; re-enabling a fitter marks its layout for
        // rebuild with the new texts.
        detailsTabContainer.transform.Find("Right").GetComponent<ContentSizeFitter>().enabled = false;
        await Task.Delay(1);
        detailsTabContainer.transform.Find("Right").GetComponent<ContentSizeFitter>().enabled = true;

        detailsTabContainer.GetComponent<ContentSizeFitter>().enabled = false;
        await Task.Delay(1);
        detailsTabContainer.GetComponent<ContentSizeFitter>().enabled = true;

        detailsTabContainer.transform.parent.GetComponent<ContentSizeFitter>().enabled = false;
        await Task.Delay(1);
        detailsTabContainer.transform.parent.GetComponent<ContentSizeFitter>().enabled = true;

        preloader.SetActive(false);
    }

    /// <summary>
    /// Reports a status change with type=0 for the video; the response is not read, and nothing is
    /// sent offline.
    /// </summary>
    private async Task UpdateVideoStatus(string id)
    {
        if (Application.internetReachability != NetworkReachability.NotReachable)
        {
            using UnityWebRequest www = new UnityWebRequest(urlApi + "change_video_status?token=" + ApiKey.GetApiKey() + "&type=0&id=" + id, "GET");
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Accept", "application/json");
            await www.SendWebRequest();
        }
    }

    /// <summary>
    /// async void wrapper, so a button listener can start the task.
    /// </summary>
    private async void AddAndPlayAsync(string id)
    {
        await AddAndPlayTask(id);
    }
    
    /// <summary>
    /// On success only the buttons change, to play and remove; playback still begins from
    /// playVideoButton, and RentInfo is left as it was.
    /// </summary>
    private async Task AddAndPlayTask(string id)
    {
        WWWForm form = new WWWForm();
        form.AddField("token", ApiKey.GetApiKey());

        using (UnityWebRequest www = UnityWebRequest.Post(urlApi + "add_and_play/" + id, form))
        {
            await www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
                print(www.error);
            else
            {
                playVideoButton.SetActive(true);
                addAndPlayButton.SetActive(false);
                removeFromLibraryButton.SetActive(true);
            } 
        }
    }

    /// <summary>
    /// Shows a sprite in the main image; setImage binds this to each gallery slot when details is
    /// true.
    /// </summary>
    public void DetailsChangeImage(Sprite imageSet)
    {
        detailsTabContainer.transform.Find("Left/Image").GetComponent<Image>().sprite = imageSet;
    }

    /// <summary>
    /// Downloads url below urlFiles as a texture and turns it into a sprite for imageContainer. On
    /// a network error, or for a .gif path, the image keeps its old sprite but is still tinted
    /// white. With details true, the container's Button then shows its sprite as the main image.
    /// </summary>
    private async Task setImage(string url, Image imageContainer, bool details = false)
    {
        var imageUrl = urlFiles + url;

        // imageUrl, with %2C and %20 turned back into a comma and a space, is used only for the
        // .gif test; the request uses urlFiles + url unchanged.
        imageUrl = imageUrl.Replace("%2C", ",");
        imageUrl = imageUrl.Replace("%20", " ");

        using UnityWebRequest www = UnityWebRequestTexture.GetTexture(urlFiles + url);

        await www.SendWebRequest();

        if (!www.isNetworkError && !imageUrl.Contains(".gif"))
        {
            var texture = ((DownloadHandlerTexture)www.downloadHandler).texture;
            // The sprite covers the whole texture, so a 512×256 image gives a 512×256 rect,
            // pivoted at its centre with 16 pixels per unit.
            Rect rec = new Rect(0, 0, texture.width, texture.height);

            if (imageContainer)
                if (imageContainer.sprite.texture && imageContainer.sprite != noImage)
                {
                    // The old texture, unless it is the shared noImage one, is destroyed before the
                    // new sprite is assigned; otherwise it would stay in memory with nothing
                    // referring to it.
                    Destroy(imageContainer.sprite.texture);
                }

            imageContainer.sprite = Sprite.Create(texture, rec, new Vector2(0.5f, 0.5f), 16f, 0, SpriteMeshType.FullRect);
        }

        if (imageContainer)
        imageContainer.color = Color.white;

        if (details)
        {
            imageContainer.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            // The lambda reads imageContainer.sprite when clicked, so it shows whatever sprite the
            // slot holds at that moment.
            imageContainer.gameObject.GetComponent<Button>().onClick.AddListener(() => {
                DetailsChangeImage(imageContainer.sprite);
            });
        }
    }

    /// <summary>
    /// Asks the server to remove the video and, on success, reopens its details so the buttons
    /// match the new state; errors are only printed.
    /// </summary>
    void RemoveVideoFromLibrary(string id)
    {
        StartCoroutine(RemoveVideoFromLibraryCoroutine(id));
    }

    private IEnumerator RemoveVideoFromLibraryCoroutine(string id)
    {
        WWWForm form = new WWWForm();
        form.AddField("token", ApiKey.GetApiKey());
        form.AddField("video_id", id);

        using (UnityWebRequest www = UnityWebRequest.Post(urlApi + "remove_video_from_library", form))
        {
            yield return www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
            {
                print(www.error);
                yield break;
            }
            else
            {
                OpenDetails(int.Parse(id));
                yield break;
            }
        }
    }

    /// <summary>
    /// Leaves details for playback. It stops any current video, hides the environment, remembers
    /// the id for CloseVideoAsync and waits for the status update. Only then does it start
    /// VideoControl.InitVideo and the view report as coroutines.
    /// </summary>
    async void OpenVideoAsync(string id, string hq, string video_format, string video_format_hq)
    {
        //destroy current video before opening
        VideoScreen.GetComponent<VideoControl>().StopVideo();

        Background.SetActive(false);
        Arrows.SetActive(false);
        DetailsScreen.SetActive(false);
        VideoScreen.SetActive(true);

        lastPlayId = Int32.Parse(id);

        await UpdateVideoStatus(id);

        // InitVideo receives the API address that resolves the video, not a file path, together
        // with the id, quality and formats.
        StartCoroutine(VideoScreen.GetComponent<VideoControl>().InitVideo(urlApi + "get_video_url?token=" + ApiKey.GetApiKey() + "&video=" + id, id, hq, video_format, video_format_hq));
        StartCoroutine(TrackVideoView(lastPlayId));
    }

    /// <summary>
    /// Deletes every file in the internal storage folder that is not named after a video in the
    /// type=3 list, keeping only id.mp4 and id_hq.mp4. With ids 5 and 8 it keeps 5.mp4, 5_hq.mp4,
    /// 8.mp4 and 8_hq.mp4 and deletes 12.mp4 or any other file. Offline, or on a failed request,
    /// nothing is deleted. On success it also replaces lastData.
    /// </summary>
    async Task UpdateLocalStorage()
    {
        var path = internalStorage.GetInternalPath();

        if (Application.internetReachability != NetworkReachability.NotReachable)
        {

            using UnityWebRequest www = new UnityWebRequest(urlApi + "video_list?token=" + ApiKey.GetApiKey() + "&type=3", "GET");
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Accept", "application/json");
            await www.SendWebRequest();

            if (!www.isNetworkError && www.responseCode == 200)
            {
                lastData = JsonUtility.FromJson<VideosObject>("{\"videos\":" + www.downloadHandler.text + "}");
                // A HashSet gives constant-time lookups for each file name checked below.
                System.Collections.Generic.HashSet<string> newList = new System.Collections.Generic.HashSet<string>();

                foreach(var video in lastData.videos)
                {
                    newList.Add(video.id.ToString() + ".mp4");
                    newList.Add(video.id.ToString() + "_hq.mp4");
                }

                string[] files = System.IO.Directory.GetFiles(path);

                foreach (string delFilePath in files)
                {
                    // Check if the file exists in the newList
                    if (!newList.Contains(System.IO.Path.GetFileName(delFilePath)))
                    {
                        // Delete the file
                        System.IO.File.Delete(delFilePath);
                        Debug.Log("Deleted outdated file: " + delFilePath);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns from playback to the details of lastPlayId and restores the environment and camera
    /// scale; OpenDetails fetches the video again, so the buttons show its current status.
    /// </summary>
    public void CloseVideoAsync()
    {
        VideoScreen.GetComponent<VideoControl>().StopVideo();

        Arrows.SetActive(true);
        Background.SetActive(true);
        DisableTracking(false);
        VideoScreen.SetActive(false);
        OpenDetails(lastPlayId);

        DetailsScreen.SetActive(true);
    }

    public void Logout()
    {
        StartCoroutine(TryLogout());
    }

    public void QuitApplication()
    {
        Application.Quit();
    }
    
    /// <summary>
    /// Unregisters this device. The key is deleted and pairing restarted with a new code only after
    /// the server accepts; on an error the user stays logged in.
    /// </summary>
    private IEnumerator TryLogout()
    {
        WWWForm form = new WWWForm();
        form.AddField("token", ApiKey.GetApiKey());
        form.AddField("device_serial_number", SystemInfo.deviceUniqueIdentifier);

        using (UnityWebRequest www = UnityWebRequest.Post(urlApi + "device_remove", form))
        {
            yield return www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
            {
                print(www.error);
                yield break;
            }
            else
            {
                ApiKey.DeleteApiKey();
                SettingsScreen.SetActive(false);
                InitLogin();
            }
        }
    }

    /// <summary>
    /// Turns the photos field, an array held as text, into paths: ["/a.jpg","/b.jpg"] gives /a.jpg
    /// and /b.jpg. Callers check for an empty field before calling.
    /// </summary>
    private string[] clearString(string data)
    {
        // Removes the escape characters (backslashes)
        data = data.Replace("\\", string.Empty);
        // Removes the open/closed brackets
        data = data.Replace("[", string.Empty);
        data = data.Replace("]", string.Empty);
        // Removes any double-quote marks (this MUST be done after removing
        // the escape characters or else the double-quotes won't get removed properly)
        data = data.Replace("\"", string.Empty);
        // Splits the string using commas as the delimiter
        string[] dataArray = data.Split(',');

        return dataArray;
    }

    /// <summary>
    /// Scales the OVR object to zero when disable is true and back to one otherwise; every call in
    /// this class passes false.
    /// </summary>
    public void DisableTracking(bool disable)
    {
        if (disable)
        {
            OVR.transform.localScale = Vector3.zero;
        } else {
            OVR.transform.localScale = Vector3.one;
        }
    }
}
