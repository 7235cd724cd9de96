/*
 * Drives a VideoPlayer on the child "Sphere" and its UI: pause overlay, seek slider, time labels,
 * HQ toggle and download/delete buttons. InitVideo is the entry coroutine. It stops playback,
 * reads the per-video HQ setting, waits on downloadManager.CheckFile, then uses videoStatus to
 * choose between the stream URL and a local file, and prepares the player. Playback starts only
 * through PlayVideo or ResumeVideoTask. currentSliderValue carries the position in seconds across
 * pauses, quality changes and re-inits of the same video. videoIsPlaying and videoOnPause decide
 * whether Update copies player time into the slider.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class VideoControl : MonoBehaviour
{
    public Slider slider;
    public ActionController actionController;
    public GameObject HQButton;
    public GameObject PlayButton;
    public GameObject PlayButtonStream;
    public Sprite hqSprite;
    public Sprite hq_off;
    bool _videoInit = false;
    string _url;
    string _url_hq;
    public bool videoIsPlaying = false;
    public bool videoOnPause = false;
    public bool hqQuality = false;
    public Text TimeStart;
    public Text TimeEnd;
    public Material VR;
    public Material SIDE;
    public Material UNDER;
    public GameObject Loading;
    public GameObject EndVideo;
    private string _video_format;
    private string _video_format_hq;
    /// <summary>
    /// Saved playback position in seconds. ResumeVideo seeks back to it after a stop or URL change.
    /// It is reset to 0 at the end of a video and when a different id is opened.
    /// </summary>
    private float currentSliderValue = 0;
    public DownloadManager downloadManager;
    /// <summary>
    /// Any value other than "streamed" makes the player use the local file path, the initial
    /// "preparing" included. Only "streamed" and "downloaded" change the buttons.
    /// </summary>
    public string videoStatus = "preparing";
    private string _progressStatus;
    public GameObject downloadButton;
    public GameObject deleteButton;
    private GameObject _progressManager;
    private string videoID;
    private AndroidInternalStorage internalStorage;

    private void Awake()
    {
        internalStorage = new AndroidInternalStorage();
    }
    public void Start()
    {
        _progressManager = new GameObject();
        Application.runInBackground = true;
    }
    /// <summary>
    /// Returns the UI to the streaming state before asking downloadManager to delete the file. The
    /// download button is rebound with the same arguments so the file can be fetched again.
    /// </summary>
    public void DeleteFile(string id, string url, string hq = "")
    {
        videoStatus = "streamed";
        PlayButton.SetActive(false);
        PlayButtonStream.SetActive(true);
        deleteButton.gameObject.SetActive(false);
        downloadButton.gameObject.SetActive(true);
        // Listeners are cleared first so repeated calls do not stack handlers that would start
        // several downloads on one click.
        downloadButton.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
        downloadButton.gameObject.GetComponent<Button>().onClick.AddListener(() => DownloadFile(id, url, hq));
        downloadManager.DeleteFile(id, hq);
        string localPath = internalStorage.GetInternalPath() + "/" + videoID + (hqQuality ? "_hq" : "") + ".mp4";
        // videoStatus was just set to "streamed", so this repoints the player at the stream URL
        // for the current quality.
        transform.Find("Sphere").GetComponent<VideoPlayer>().url = videoStatus == "streamed" ? (hqQuality ? _url_hq : _url) : localPath;
    }
    /// <summary>
    /// Only queues the task; the buttons are not switched here.
    /// </summary>
    public void DownloadFile(string id, string url, string hq = "")
    {
       downloadManager.CreateTask(id, url, hq);
    }
    public IEnumerator InitVideo(string url, string id, string hq, string video_format, string video_format_hq)
    {
        Loading.SetActive(true);
        StopVideo();
        videoOnPause = true;
        // The saved position survives only when the same video is opened again.
        if(videoID != id) currentSliderValue = 0;
        videoID = id;
        hqQuality = VideoSettings.IsHQ(videoID);
        // "0" means there is no HQ version. The toggle is disabled and dimmed to 40% alpha.
        if (hq == "0")
        {
            HQButton.GetComponent<Button>().enabled = false;
            HQButton.GetComponent<Image>().sprite = hq_off;
            HQButton.GetComponent<Image>().color = new Color(1, 1, 1, 0.4f);
        }
        else
        {
            HQButton.GetComponent<Button>().enabled = true;
            HQButton.GetComponent<Image>().sprite = hqQuality ? hqSprite : hq_off;
            HQButton.GetComponent<Image>().color = Color.white;
        }
        // The suffix matches the local file name for the current quality, "_hq" or empty.
        yield return StartCoroutine(downloadManager.CheckFile(id, hqQuality ? "_hq" : ""));
        if (videoStatus == "streamed")
        {
            PlayButton.SetActive(false);
            PlayButtonStream.SetActive(true);
            deleteButton.gameObject.SetActive(false);
            downloadButton.gameObject.SetActive(true);
            downloadButton.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            // The lambda reads videoID, hqQuality and the URL fields when clicked, so it uses the
            // URLs assigned just below.
            downloadButton.gameObject.GetComponent<Button>().onClick.AddListener(() => DownloadFile(videoID, (hqQuality ? _url_hq : _url), hqQuality ? "_hq" : ""));
        }
        else if (videoStatus == "downloaded")
        {
            PlayButton.SetActive(true);
            PlayButtonStream.SetActive(false);
            downloadButton.gameObject.SetActive(false);
            deleteButton.gameObject.SetActive(true);
            deleteButton.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            deleteButton.gameObject.GetComponent<Button>().onClick.AddListener(() => DeleteFile(videoID, (hqQuality ? _url_hq : _url), hqQuality ? "_hq" : ""));
        }
        _video_format = video_format;
        _video_format_hq = video_format_hq;
        _url = url;
        // The flag is appended as an extra query parameter, e.g. "...?v=7" becomes
        // "...?v=7&hq=true".
        _url_hq = url + "&hq=true";
        // Ensures no frame plays while the new URL is set and prepared.
        transform.Find("Sphere").GetComponent<VideoPlayer>().Pause();
        // "0" selects SIDE, "1" UNDER and "2" VR, from the HQ format when HQ is on. Any other value
        // keeps the previous material.
        switch (hqQuality ? _video_format_hq : _video_format)
        {
            case "0":
                transform.Find("Sphere").GetComponent<Renderer>().material = SIDE;
                break;
            case "1":
                transform.Find("Sphere").GetComponent<Renderer>().material = UNDER;
                break;
            case "2":
                transform.Find("Sphere").GetComponent<Renderer>().material = VR;
                break;
        }
        // For id "42" in HQ this is the internal path plus "/42_hq.mp4".
        string localPath = internalStorage.GetInternalPath() + "/" + videoID + (hqQuality ? "_hq" : "") + ".mp4";
        transform.Find("Sphere").GetComponent<VideoPlayer>().url = videoStatus == "streamed" ? (hqQuality ? _url_hq : _url) : localPath;
        transform.Find("Sphere").GetComponent<VideoPlayer>().Prepare();
        WaitForSeconds waitTime = new WaitForSeconds(0.5f);
        // Polls every half second; the coroutine stays here until preparation completes.
        while (transform.Find("Sphere").GetComponent<VideoPlayer>().isPrepared == false)
        {
            yield return waitTime;
        }
        Loading.SetActive(false);
        transform.Find("Pause").gameObject.SetActive(true);
        // Length is frameCount / frameRate, e.g. 5400 frames at 30 fps is 180 s, shown as "03:00".
        // Hours are not shown, so 3700 s appears as "01:40".
        double time = (transform.Find("Sphere").GetComponent<VideoPlayer>().frameCount) /
                      transform.Find("Sphere").GetComponent<VideoPlayer>().frameRate;
        System.TimeSpan videoLength = System.TimeSpan.FromSeconds(time);

        string minutesAndSeconds = videoLength.Minutes.ToString("00") + ":" +
                                   videoLength.Seconds.ToString("00");
        TimeEnd.text = minutesAndSeconds;
        slider.maxValue = (float)transform.Find("Sphere").GetComponent<VideoPlayer>().length;
        // Seeks to the saved position so a re-init resumes where it left off.
        transform.Find("Sphere").GetComponent<VideoPlayer>().time = currentSliderValue;
        slider.value = currentSliderValue;
        System.TimeSpan videoTime = System.TimeSpan.FromSeconds((float)transform.Find("Sphere").GetComponent<VideoPlayer>().time);
        TimeStart.text = videoTime.Minutes.ToString("00") + ":" + videoTime.Seconds.ToString("00");
    }

    public void PlayVideo()
    {
        StartCoroutine(ResumeVideo());
    }
    public void Update()
    {
        // The "p" key pauses playback.
        if (Input.GetKeyDown("p"))
        {
            PauseVideo();
        }
        // Syncs only during playback, so a drag or seek made while paused is not overwritten by
        // player time.
        if (videoIsPlaying && !videoOnPause)
        {
            slider.maxValue = (float)transform.Find("Sphere").GetComponent<VideoPlayer>().length;
            slider.value = (float)transform.Find("Sphere").GetComponent<VideoPlayer>().time;
            currentSliderValue = slider.value;
            System.TimeSpan videoTime =
                System.TimeSpan.FromSeconds((float)transform.Find("Sphere").GetComponent<VideoPlayer>().time);
            string minutesAndSeconds = videoTime.Minutes.ToString("00") + ":" + videoTime.Seconds.ToString("00");
            TimeStart.text = minutesAndSeconds;
        }

        // End of video is detected when the truncated time reaches the truncated length, e.g.
        // 180.2 and 180.7 both give 180. A zero length excludes an unprepared player. The EndVideo
        // check makes this run once.
        if (((int)transform.Find("Sphere").GetComponent<VideoPlayer>().length != 0) &&
            ((int) transform.Find("Sphere").GetComponent<VideoPlayer>().length == 
             (int)transform.Find("Sphere").GetComponent<VideoPlayer>().time) && !EndVideo.activeSelf)
        {
                StopVideo();
                currentSliderValue = 0;
                // ResumeVideo passes true, so tracking is toggled back at the end.
                actionController.DisableTracking(false);
                EndVideo.SetActive(true);
        }
    }
    /// <summary>
    /// Seeks the player to the slider value in seconds and saves it for the next resume.
    /// </summary>
    public void UpdateSlider()
    {
        transform.Find("Sphere").GetComponent<VideoPlayer>().time = slider.value;
        currentSliderValue = slider.value;
        System.TimeSpan videoTime = System.TimeSpan.FromSeconds(slider.value);
        string minutesAndSeconds = videoTime.Minutes.ToString("00") + ":" + videoTime.Seconds.ToString("00");
        TimeStart.text = minutesAndSeconds;
    }

    public void ChangeQualityTask()
    {
        StartCoroutine(ChangeQuality());
    }
    /// <summary>
    /// Toggles HQ, stores the choice per video, and swaps material, icon, URL and buttons to match.
    /// It does not prepare or play; the pause overlay is shown again so the user resumes through
    /// ResumeVideo, which seeks back to currentSliderValue.
    /// </summary>
    IEnumerator ChangeQuality()
    {
        Loading.SetActive(true);
        transform.Find("Pause").gameObject.SetActive(false);
        hqQuality = !hqQuality;
        VideoSettings.SetIsHQ(videoID, hqQuality);
        switch (hqQuality ? _video_format_hq : _video_format)
        {
            case "0":
                transform.Find("Sphere").GetComponent<Renderer>().material = SIDE;
                break;
            case "1":
                transform.Find("Sphere").GetComponent<Renderer>().material = UNDER;
                break;
            case "2":
                transform.Find("Sphere").GetComponent<Renderer>().material = VR;
                break;
        }
        HQButton.GetComponent<Image>().sprite = hqQuality ? hqSprite : hq_off;
        // Stopped before the URL swap, and counted as paused until ResumeVideo so Update does not
        // save the stopped time over the position. The file check then looks for the file of the
        // newly chosen quality.
        videoOnPause = true;
        transform.Find("Sphere").GetComponent<VideoPlayer>().Stop();
        yield return StartCoroutine(downloadManager.CheckFile(videoID, hqQuality ? "_hq" : ""));
        string localPath = internalStorage.GetInternalPath() + "/" + videoID + (hqQuality ? "_hq" : "") + ".mp4";
        transform.Find("Sphere").GetComponent<VideoPlayer>().url = videoStatus == "streamed" ? (hqQuality ? _url_hq : _url) : localPath;
        if (videoStatus == "streamed")
        {
            PlayButton.SetActive(false);
            PlayButtonStream.SetActive(true);
            deleteButton.gameObject.SetActive(false);
            downloadButton.gameObject.SetActive(true);
            downloadButton.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            downloadButton.gameObject.GetComponent<Button>().onClick.AddListener(() => DownloadFile(videoID, (hqQuality ? _url_hq : _url), hqQuality ? "_hq" : ""));
        }
        else if (videoStatus == "downloaded")
        {
            PlayButton.SetActive(true);
            PlayButtonStream.SetActive(false);
            downloadButton.gameObject.SetActive(false);
            deleteButton.gameObject.SetActive(true);
            deleteButton.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            deleteButton.gameObject.GetComponent<Button>().onClick.AddListener(() => DeleteFile(videoID, (hqQuality ? _url_hq : _url), hqQuality ? "_hq" : ""));
        }

        Loading.SetActive(false);
        transform.Find("Pause").gameObject.SetActive(true);
    }
    /// <summary>
    /// Clearing both flags stops Update from syncing the slider. The pause overlay is hidden.
    /// </summary>
    public void StopVideo()
    {
        videoIsPlaying = false;
        videoOnPause = false;
        transform.Find("Sphere").GetComponent<VideoPlayer>().Stop();
        transform.Find("Pause").gameObject.SetActive(false);
    }

    /// <summary>
    /// Keeps videoIsPlaying set, so Update resumes syncing once videoOnPause is cleared.
    /// </summary>
    public void PauseVideo()
    {
        videoOnPause = true;
        transform.Find("Pause").gameObject.SetActive(true);
        transform.Find("Sphere").GetComponent<VideoPlayer>().Pause();
    }
    public void ResumeVideoTask()
    {
        StartCoroutine(ResumeVideo());
    }

    /// <summary>
    /// Play prepares the player when needed; this waits for preparation in 0.1 s steps. It then
    /// seeks to the saved position, because a stop or URL change resets the time, and only after
    /// that marks playback active.
    /// </summary>
    public IEnumerator ResumeVideo()
    {
        VideoPlayer player = transform.Find("Sphere").GetComponent<VideoPlayer>();
        transform.Find("Pause").gameObject.SetActive(false);
        player.Play();
        
        while (!player.isPrepared)
        {
            yield return new WaitForSeconds(0.1f);
        }
        
        if(player.time != currentSliderValue) player.time = currentSliderValue;
        videoOnPause = false;
        videoIsPlaying = true;
        actionController.DisableTracking(true);
    }
}
