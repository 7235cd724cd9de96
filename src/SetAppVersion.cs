using UnityEngine;
using UnityEngine.UI;

public class SetAppVersion : MonoBehaviour
{
    private string appVersion = "1.4";

    // Start is called before the first frame update
    void Start()
    {
        // Shows a fixed string and needs a Text component on the same object.
        GetComponent<Text>().text = "APP VERSION: " + appVersion;
    }
}
