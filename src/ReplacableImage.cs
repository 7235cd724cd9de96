using UnityEngine;

/// <summary>
/// Has no behaviour of its own; the component can still be found by its type.
/// </summary>
public class ReplacableImage : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
