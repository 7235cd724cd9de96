using UnityEngine;

/// <summary>
/// The HQ choice is kept per video in PlayerPrefs under "hq_" and the video's id, so it comes back
/// when the video is opened again.
/// </summary>
public class VideoSettings
{
    public static bool IsHQ(string videoId)
    {
        return PlayerPrefs.GetString("hq_" + videoId) == "1";
    }

    public static void SetIsHQ(string videoId, bool isHQ)
    {
        PlayerPrefs.SetString("hq_" + videoId, isHQ ? "1" : "0");
    }
}
