/*
 * Sort button that toggles ActionController between ascending and descending order for its field.
 * Each click first shows every arrow in allArrows, then hides one of this button's arrows to mark
 * the direction. If the current sort is already this field's ascending order, it switches to the
 * descending one and hides arrowTop; in every other case, including when already descending, it
 * switches to ascending and hides arrowDown. So repeated clicks alternate, and clicking another
 * field's button starts that field ascending.
 */
using UnityEngine;
using UnityEngine.UI;

public class SortControll : MonoBehaviour
{
    public ActionController actionController;
    public typeSort thisSort;
    public enum typeSort { DATE, NAME, PRICE };
    public GameObject arrowTop;
    public GameObject arrowDown;

    public GameObject[] allArrows;

    void Start()
    {
        Button button = gameObject.GetComponent<Button>();
        // Listener is added in Start, so a button needs this component active at startup to react.
        button.onClick.AddListener(TaskOnClick);
    }

    void TaskOnClick()
    {
        // Resets arrows from any earlier click, including other buttons' arrows, before this
        // button marks its choice.
        foreach (GameObject go in allArrows)
        {
            go.SetActive(true);
        }

        switch (thisSort)
        {

            case typeSort.DATE:
                if (actionController.sortCurrent == ActionController.videoSort.DATE)
                {
                    arrowTop.SetActive(false);
                    // The enum is cast to int because ChangeSort takes an integer.
                    actionController.ChangeSort((int)ActionController.videoSort.DATE_DESC);
                }
                else
                {
                    arrowDown.SetActive(false);
                    actionController.ChangeSort((int)ActionController.videoSort.DATE);
                }
                break;

            case typeSort.NAME:
                if (actionController.sortCurrent == ActionController.videoSort.NAME)
                {
                    arrowTop.SetActive(false);
                    actionController.ChangeSort((int)ActionController.videoSort.NAME_DESC);
                }
                else
                {
                    arrowDown.SetActive(false);
                    actionController.ChangeSort((int)ActionController.videoSort.NAME);
                }
                break;
            
            case typeSort.PRICE:
                if (actionController.sortCurrent == ActionController.videoSort.PRICE)
                {
                    arrowTop.SetActive(false);
                    actionController.ChangeSort((int)ActionController.videoSort.PRICE_DESC);
                }
                else
                {
                    arrowDown.SetActive(false);
                    actionController.ChangeSort((int)ActionController.videoSort.PRICE);
                }
                break;
        }
    }
}
