/*
 * Scrolls two UI scroll views with the VR controller thumbsticks, polled once per frame. Each
 * stick's vertical axis is reduced to a direction of -1, 0 or +1. Each active container then moves
 * its ScrollRect by a fixed step for each stick that is tilted. Both sticks add up, and both
 * containers scroll when both are active.
 */
using UnityEngine;
using UnityEngine.UI;

public class ControllerHelper : MonoBehaviour
{
    public GameObject MenuContainer;
    public GameObject DetailsContainer;
    
    /// <summary>
    /// Step size for each frame, in the same units as the content rect height; the step does not
    /// depend on frame time.
    /// </summary>
    private float speed = 10.0f;
    
    void Update () 
    {
        // Only the sign of the axis is kept, so a slight tilt scrolls as fast as a full one.
        var verticalR = OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.Active).y > 0.0f ? 1 :
            OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.Active).y < 0.0f ? -1 : 0;
        
        var verticalL = OVRInput.Get(OVRInput.Axis2D.SecondaryThumbstick, OVRInput.Controller.Active).y > 0.0f ? 1 :
            OVRInput.Get(OVRInput.Axis2D.SecondaryThumbstick, OVRInput.Controller.Active).y < 0.0f ? -1 : 0;

        if (MenuContainer.activeSelf)
        {
            if (verticalR != 0)
            {
                // Adds speed divided by the content height to the normalized position (0 is the
                // bottom, 1 the top). For example, content 1000 high gives 10 / 1000 = 0.01 per
                // frame, and pushing up moves toward the top.
                MenuContainer.GetComponent<ScrollRect>().verticalNormalizedPosition +=
                    speed * verticalR / MenuContainer.transform.Find("ViewPort/Content").GetComponent<RectTransform>().rect.height;
            }
            if (verticalL != 0)
            {
                MenuContainer.GetComponent<ScrollRect>().verticalNormalizedPosition +=
                    speed * verticalL / MenuContainer.transform.Find("ViewPort/Content").GetComponent<RectTransform>().rect.height;
            }
        }

        if (DetailsContainer.activeSelf)
        {
            if (verticalR != 0)
            {
                DetailsContainer.GetComponent<ScrollRect>().verticalNormalizedPosition +=
                    speed * verticalR / DetailsContainer.transform.Find("ViewPort/Content").GetComponent<RectTransform>().rect.height;
            }
            if (verticalL != 0)
            {
                DetailsContainer.GetComponent<ScrollRect>().verticalNormalizedPosition +=
                    speed * verticalL / DetailsContainer.transform.Find("ViewPort/Content").GetComponent<RectTransform>().rect.height;
            }
        }
    }
}
