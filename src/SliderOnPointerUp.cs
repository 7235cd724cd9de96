/*
 * Calls videoControl.UpdateSlider when the pointer is released on the slider, but only if its
 * value changed since the previous release or since Start.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;

public class SliderOnPointerUp : MonoBehaviour, IPointerUpHandler
{
    private Slider slider;
    private float oldValue;

    public VideoControl videoControl;

    void Start()
    {
        slider = GetComponent<Slider>();
        oldValue = slider.value;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (slider.value != oldValue)
        {
            videoControl.UpdateSlider();
            oldValue = slider.value;
        }
    }
}
