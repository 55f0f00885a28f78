/*
 * Sends each message to the Unity console and alternately to text1 and text2, so the two most
 * recent messages stay on screen; minstance holds the instance from the latest Awake.
 */
using UnityEngine;
using UnityEngine.UI;

public class infoboxscript : MonoBehaviour
{
    public Text text1;
    public Text text2;
    private Text currentactive;
    public static infoboxscript minstance;
    void Awake()
    {
        minstance = this;
        currentactive = text1;
    }

    public void Log(string thetext)
    {
        Debug.Log(thetext);
        currentactive.text = thetext;

        if(currentactive == text1)
        {
            currentactive = text2;
        }
        else
        {
            currentactive = text1;
        }
    }
}
