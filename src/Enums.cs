/*
 * Keeps the API key in PlayerPrefs under "apiKey" and declares the serializable shapes of API
 * payloads: key, auth code, collections, videos and video stats. The data classes only hold public
 * fields for Unity's serializer, except VideoObject, which turns its integer flags into booleans.
 */
using UnityEngine;
using System;


#region ApiKey
public class ApiKey : MonoBehaviour
{
    public static string GetApiKey()
    {
        return PlayerPrefs.GetString("apiKey");
    }

    public static void SetApiKey(string apiKey)
    {
        PlayerPrefs.SetString("apiKey", apiKey);
    }

    public static void DeleteApiKey()
    {
        PlayerPrefs.DeleteKey("apiKey");
    }

    public static bool IssetApiKey()
    {
        // GetString returns an empty default for a missing key, so a missing key and a stored
        // empty string both count as unset.
        return PlayerPrefs.GetString("apiKey") != "";
    }
}
#endregion

#region api response
[Serializable]
public class ApiKeyObject
{
    /// <summary>
    /// Public fields on a [Serializable] class are what Unity's serializer fills; properties are
    /// skipped.
    /// </summary>
    public string api_key;
}

[Serializable]
public class AuthCode
{
    public string serial_number;
    public string code;
}

[Serializable]
public class CollectionObject
{
    public int id;
    public string title;
    public string created_at;
    public string updated_at;

    public int video_count;
    public int user_count;
}

[Serializable]
public class CollectionsObject
{
    public CollectionObject[] collections;
}

[Serializable]
public class VideoObject
{
    public int id;
    public string title;
    public string description;
    public string year;
    public int time;
    public string artist_first_name;
    public string artist_second_name;
    public string biography;
    public string credits;
    public string price;
    public string video;
    public string video_hq;
    public int video_format;
    public int video_format_hq;
    public int type;
    public int status;
    public string created_at;
    public string updated_at;
    public string photos;
    public string purchase_status;
    public string start_time;
    public string hq;
    public int user_type;
    public int is_unlocked;
    public int is_featured;

    public bool isUnlocked
    {
        get
        {
            // Only the exact value 1 counts as unlocked; 0, 2 or any other number gives false.
            return is_unlocked == 1;
        }
    }    

    public bool isFeatured
    {
        get
        {
            return is_featured == 1;
        }
    }  
}

[Serializable]
public class VideosObject
{
    public VideoObject[] videos;
}

[Serializable]
public class VideoStatsObject
{
    public string serial_number;
    public string api_key;
    public string video_id;
}
#endregion
