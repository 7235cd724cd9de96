/*
 * Drags a ScrollRect with a VR pointer while either index trigger is held. Each frame a grab
 * starts only if the pointer dot is within one world unit of y = 0; while held, the dot's vertical
 * offset from the grab point scrolls the content, and releasing the trigger ends the grab and
 * clears isScrolling.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class ScrollingInteraction : MonoBehaviour
{
    public GameObject PointerDot;
    private Vector3 _startPosition;
    private Vector3 _currentPosition;

    public bool isScrolling = false;

    private bool _isPointerDown = false;

    public void Update() {
        bool isTriggerHeld = OVRInput.Get(OVRInput.Axis1D.PrimaryIndexTrigger) > 0 || OVRInput.Get(OVRInput.Axis1D.SecondaryIndexTrigger) > 0;

        // Looked up by path every frame; a child other than "ViewPort/Content" would make Find
        // return null.
        float height = transform.Find("ViewPort/Content").GetComponent<RectTransform>().rect.height;

        if(isTriggerHeld && !_isPointerDown){

            if(PointerDot.transform.position.y <= 1 && PointerDot.transform.position.y >= -1){
                _startPosition = PointerDot.transform.position;
                _currentPosition = PointerDot.transform.position;

                _isPointerDown = true;
            }
        }

        if(!isTriggerHeld && _isPointerDown){
            _isPointerDown = false;
            isScrolling = false;
        }

        if(_isPointerDown){
            
            // Outside the band the last in-band position is kept, so scrolling continues at the
            // same rate.
            if(Mathf.Abs(PointerDot.transform.position.y) <= 1) _currentPosition = PointerDot.transform.position;

            float amountMoved = _currentPosition.y - _startPosition.y;

            if(Mathf.Abs(amountMoved) > 0.1f){
                // Start is never moved, so any offset beyond 0.1 keeps scrolling every frame; a
                // 0.5 offset on 1000-unit content subtracts 0.005 per frame.
                GetComponent<ScrollRect>().verticalNormalizedPosition -= amountMoved / height * 10;
                isScrolling = true;
            }
        }
    }
}
