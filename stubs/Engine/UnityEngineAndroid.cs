// Plain stand-in of Unity's Java bridge (AndroidJavaClass, AndroidJavaObject) and of the headset's
// internal-storage plug-in that src/AndroidInternalStorage.cs names; neither a device nor the plug-in
// can be had here. The plug-in's calls work on the folder "internal" under persistentDataPath.
using System;
using System.IO;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        readonly string className;

        public AndroidJavaObject(string className, params object[] args) { this.className = className; }

        string Folder()
        {
            string folder = System.IO.Path.Combine(Application.persistentDataPath, "internal");
            Directory.CreateDirectory(folder);
            return folder;
        }

        public T Call<T>(string methodName, params object[] args)
        {
            if (!className.EndsWith(".InternalStoragePlugin"))
                throw new NotSupportedException("no Java class " + className + " here");
            switch (methodName)
            {
                case "getInternalPath":
                    return (T)(object)Folder();
                case "saveFile":
                    File.WriteAllBytes(System.IO.Path.Combine(Folder(), (string)args[0]), (byte[])args[1]);
                    return (T)(object)true;
                case "readFile":
                    string path = System.IO.Path.Combine(Folder(), (string)args[0]);
                    return (T)(object)(File.Exists(path) ? File.ReadAllBytes(path) : null);
            }
            throw new NotSupportedException("no method " + methodName + " in " + className);
        }

        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }

        /// <summary>Answers the player's currentActivity, the one static field that src/ reads.</summary>
        public T GetStatic<T>(string fieldName) => (T)(object)new AndroidJavaObject("android.app.Activity");
    }
}
