/*
 * Wraps a Java plugin object, created with the current Unity activity, that saves and reads files
 * by name and reports the directory they live in; each method is one synchronous JNI call.
 */
using UnityEngine;

public class AndroidInternalStorage
{
    private AndroidJavaObject plugin;

    public AndroidInternalStorage()
    {
        using (AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
        {
            AndroidJavaObject activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            // Built once per wrapper, so every later call reuses this object; the activity must
            // exist, so construction only works on Android with a running player.
            plugin = new AndroidJavaObject("com.zaltabex.internalstorage.InternalStoragePlugin", activity);
        }
    }

    public bool SaveFile(string filename, byte[] data)
    {
        return plugin.Call<bool>("saveFile", filename, data);
    }

    public byte[] LoadFile(string filename)
    {
        return plugin.Call<byte[]>("readFile", filename);
    }

    public string GetInternalPath()
    {
        return plugin.Call<string>("getInternalPath");
    }
}
