/*
 * Downloads MP4 videos into the plugin's internal storage directory, checks whether a stored copy
 * matches the server's reported size, and deletes stored copies. CreateTask starts the
 * DownloadFile coroutine, which streams the response straight to disk, waits in WaitForResponse
 * while showing percent progress, then points the video player at the file and rewires the play
 * and delete buttons. CancelDownload sets a flag that WaitForResponse reads on its next poll.
 * Every path is built as internal path + "/" + id + hq + ".mp4", so CheckFile, DownloadFile and
 * DeleteFile agree on one file per id and quality. Two small helpers let Unity async operations be
 * awaited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;
using static UnityEngine.Networking.UnityWebRequest;
using UnityEngine.UI;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

public class DownloadManager : MonoBehaviour
{
    /// <summary>
    /// Serialized so it shows in the Inspector; reset to false after each cancellation is handled.
    /// </summary>
    [SerializeField]
    private bool shouldCancelDownload = false;

    public enum statuses { DOWNLOADED, DOWNLOADING, FAILED, DELETING };
    public VideoControl videoControl;
    public Text downloadProgress;

    public GameObject pauseMenu;
    public GameObject downloadMenu;

    public VideoPlayer sphere;
    public GameObject PlayButton;
    public GameObject PlayButtonStream;
    public GameObject downloadButton;
    public GameObject deleteButton;

    private AndroidInternalStorage internalStorage;

    private void Awake()
    {
        internalStorage = new AndroidInternalStorage();

        // Clean up leftover data
        string dataPath = Path.Combine(Application.persistentDataPath, ".data");
        if (Directory.Exists(dataPath))
        {
            // Recursive delete also removes files and subfolders; a non-recursive delete would
            // throw on a non-empty folder.
            Directory.Delete(dataPath, true);
        }
    }

    public void CreateTask(string id, string pathUrl, string hq = "")
    {
        StartCoroutine(DownloadFile(id, pathUrl, hq));
    }

    public IEnumerator CheckFile(string id, string hq)
    {
        // An empty hq gives "12.mp4" for id "12"; any non-empty hq is both appended to the name
        // and sent as "&hq=true" to the server.
        string fileName = id + hq + ".mp4";

        string path = internalStorage.GetInternalPath() + "/" + fileName;

        using UnityWebRequest www = UnityWebRequest.Get(ActionController.urlApi + "get_video_size?video=" + id + (hq == "" ? "" : "&hq=true"));

        www.SendWebRequest();

        FileInfo fileInfo = new FileInfo(path);

        // Polls once a second rather than yielding the operation, so the result is seen up to a
        // second late.
        while (!www.isDone)
            yield return new WaitForSeconds(1f);
            
        // The server body must be exactly the file's byte count as a decimal string, e.g.
        // "1048576" for a 1048576-byte file; any other text or a missing file falls back to
        // streaming.
        if (File.Exists(path) && www.downloadHandler.text == fileInfo.Length.ToString())
            videoControl.videoStatus = "downloaded";
        else
            videoControl.videoStatus = "streamed";

        yield return new WaitForSeconds(1f);

    }

    public IEnumerator DownloadFile(string id, string pathUrl, string hq = "")
    {
        pauseMenu.SetActive(false);
        downloadMenu.SetActive(true);
        string fileName = id + hq + ".mp4";

        string path = internalStorage.GetInternalPath() + "/" + fileName;

        using UnityWebRequest uwr = new UnityWebRequest(pathUrl);
        // DownloadHandlerFile writes bytes to path as they arrive, so the whole video is never
        // held in memory.
        uwr.downloadHandler = new DownloadHandlerFile(path);

        Debug.Log("DownloadFile #00");
        // Send the request asynchronously
        var asyncOp = uwr.SendWebRequest();

        // Wait for the request to complete
        yield return StartCoroutine(WaitForResponse(uwr, asyncOp));

        Debug.Log("DownloadFile #01");
        // Check for errors
        if (uwr.isNetworkError || uwr.isHttpError)
        {
            Debug.LogError("Download failed: " + uwr.error);

            pauseMenu.SetActive(true);
            downloadMenu.SetActive(false);

            yield break;
        }

        Debug.Log("DownloadFile #02");
        // Guards against a request that ended without an error yet left no file at path.
        if (!File.Exists(path))
        {
            Debug.LogError("Failed to save file using internal storage plugin.");

            pauseMenu.SetActive(true);
            downloadMenu.SetActive(false);

            yield break;
        }

        Debug.Log("DownloadFile #03");
        // video file creation is complete set the sphere to use file
        sphere.url = path;

        pauseMenu.SetActive(true);
        downloadMenu.SetActive(false);

        PlayButton.SetActive(true);
        PlayButtonStream.SetActive(false);

        downloadButton.gameObject.SetActive(false);

        deleteButton.gameObject.SetActive(true);
        // Clearing first keeps repeated downloads from stacking several delete handlers on one
        // button.
        deleteButton.gameObject.GetComponent<Button>().onClick.RemoveAllListeners();
        // The lambda captures this call's id, pathUrl and hq, so the button deletes the file just
        // downloaded.
        deleteButton.gameObject.GetComponent<Button>().onClick.AddListener(() => videoControl.DeleteFile(id, pathUrl, hq));
    }

    private IEnumerator WaitForResponse(UnityWebRequest request, UnityWebRequestAsyncOperation asyncOp)
    {
        // Progress is refreshed every 0.2 s; downloadProgress 0.456 becomes (int)45.6 = 45, shown
        // as "45%".
        while (!asyncOp.isDone && !shouldCancelDownload)
        {
            downloadProgress.text = ((int)(request.downloadProgress * 100)) + "%";
            yield return new WaitForSeconds(0.2f);
        }

        if (shouldCancelDownload)
        {
            request.Abort();
            // Reset here so the next download does not start already cancelled.
            shouldCancelDownload = false;
            yield break;
        }
    }

    public void DeleteFile(string id, string hq = "")
    {
        string fileName = id + hq + ".mp4";

        string path = internalStorage.GetInternalPath() + "/" + fileName;

        // Deleting a file that is not there is a no-op rather than an error.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public void CancelDownload()
    {
        // Takes effect within one 0.2 s poll in WaitForResponse.
        shouldCancelDownload = true;
    }
}

/// <summary>
/// Awaiter for a web request operation: the constructor subscribes to completion, OnCompleted
/// stores the continuation, and the completed event runs it.
/// </summary>
public class UnityWebRequestAwaiter : System.Runtime.CompilerServices.INotifyCompletion
{
    private UnityWebRequestAsyncOperation asyncOp;
    private Action continuation;

    public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation asyncOp)
    {
        this.asyncOp = asyncOp;
        asyncOp.completed += OnRequestCompleted;
    }

    public bool IsCompleted
    {
        get { return asyncOp.isDone; }
    }

    /// <summary>
    /// The request produces no value through await; callers read results from the request itself.
    /// </summary>
    public void GetResult() { }

    public void OnCompleted(Action continuation)
    {
        this.continuation = continuation;
    }

    private void OnRequestCompleted(AsyncOperation obj)
    {
        continuation();
    }
}

// Extension method for asynchronous await convenience
public static class ExtensionMethods
{
    /// <summary>
    /// Lets any AsyncOperation be awaited by bridging its completed event to a task that finishes
    /// with a null result.
    /// </summary>
    public static TaskAwaiter GetAwaiter(this AsyncOperation asyncOp)
    {
        var tcs = new TaskCompletionSource<object>();
        asyncOp.completed += obj => { tcs.SetResult(null); };
        return ((Task)tcs.Task).GetAwaiter();
    }
}
