/*
 * Drives the sensor connection screen: each frame, Update mirrors the plugin's scan and
 * subscription state into the canvases, refreshes the device button list and derives a rotation
 * rate from the crank counters. A device id saved in PlayerPrefs enables auto-connect, which
 * starts a new scan whenever the plugin is idle and selects the saved device once it appears. List
 * buttons and auto-connect both go through selectdevice, and the first-value callback commits the
 * chosen id and name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.Events;
using System;

public class customuiscript : MonoBehaviour
{
    public handlepluginscript pluginscript;
    public GameObject devicelistparent;
    public GameObject devicenamebtn;
    public GameObject pleasewaitcanvas;
    public GameObject scanbtnobj;
    public GameObject sensorcanvas;
    /// <summary>
    /// Set by scanbtnpressed and cleared by Update once the plugin reports no scan running, which
    /// triggers one final list refresh.
    /// </summary>
    private bool scanpressed = false;
    private bool isshowingcanvas = true;
    /// <summary>
    /// Named-device count of the last rebuilt list; -1 forces the next refresh to rebuild, since
    /// any count of zero or more exceeds it.
    /// </summary>
    private int olddevicecount = -1;
    /// <summary>
    /// True only while a saved device id exists and no first value has arrived yet; it gates both
    /// automatic scans and doautoconnect.
    /// </summary>
    private bool canautoconnect = false;
    /// <summary>
    /// Set when a device is selected; Update clears it when the plugin goes idle without a
    /// subscription, so a failed attempt leads to a fresh scan.
    /// </summary>
    [SerializeField] private bool autoconnecting = false;
    private string lastselecteddeviceid = "";
    private string lastselectedactualdevicename = "";
    /// <summary>
    /// Holds the selected name only after that device delivered a value; used to disable its button
    /// and to re-add it to the list while subscribed.
    /// </summary>
    private string lastselectedactualdevicenameafterfirstval = "";
    public GameObject connectedtext;
    public GameObject pleaseswitchsensormodetext;
    private bool allowedtocalibrateonceafterdeviceconnect = false;
    private float decayspeed = 0.5f;

    public static event Action onscanbuttonpressedevent;
    private void Start()
    {
        // Removed again in OnDestroy so the static event no longer calls into a destroyed object.
        BleTest.firstvalretrieved += onfirstvalretrieved;
        if (PlayerPrefs.HasKey("lastconnecteddeviceid"))
        {
            canautoconnect = true;
        }
    }

    void OnDestroy()
    {
        BleTest.firstvalretrieved -= onfirstvalretrieved;
    }

    /// <summary>
    /// Reached from the BleTest event and from Update; copying the pending name and saving the
    /// pending id here makes only a device that produced data the auto-connect target, and clearing
    /// canautoconnect stops further automatic scans.
    /// </summary>
    private void onfirstvalretrieved()
    {
        lastselectedactualdevicenameafterfirstval = lastselectedactualdevicename;
        connectedtext.SetActive(true);
        canautoconnect = false;
        PlayerPrefs.SetString("lastconnecteddeviceid", lastselecteddeviceid);
        PlayerPrefs.Save();
    }

    public Text cumulativecrankrev;
    public Text lastcrankeventtime;
    public AudioSource disconnectedsound;
    public Text calculatedspeed;
    float deltaval;
    float lastval;
    float deltavaltime;
    float lastvaltime;
    float rotationpersecond = 0f;
    float timerstartresistance = 0f;
    /// <summary>
    /// Shows the rate, then updates it: after a new crank event the rate is held for one second,
    /// then decays by decayspeed per second and is clamped at zero.
    /// </summary>
    void calcrpm()
    {
        calculatedspeed.text = "RPSec: " + rotationpersecond.ToString("F3");

        timerstartresistance -= Time.deltaTime;
        if (timerstartresistance <= 0f)
        {
            timerstartresistance = 0f;
            rotationpersecond -= Time.deltaTime * decayspeed;
        }
        if (rotationpersecond < 0f)
        {
            rotationpersecond = 0f;
        }

        // Deltas are taken against the previous frame's values; a frame with no new event gives
        // zero deltas and returns early, keeping the decaying rate, and a counter that goes
        // backwards gives a negative delta and is skipped too.
        deltaval = pluginscript.cumulative_crank_revs - lastval;
        lastval = pluginscript.cumulative_crank_revs;
        deltavaltime = pluginscript.last_crank_event_time - lastvaltime;
        lastvaltime = pluginscript.last_crank_event_time;
        if (deltavaltime < 0.1f || deltaval < 0.1f)
        {
            return;
        }
        // Revolutions per time unit, scaled by 1000; for example, 2 revolutions over 1000 units
        // gives 0.002 * 1000 = 2 RPSec, which holds for 1 s and then reaches zero 4 s later at 0.5
        // per second.
        float deltaperms = deltaval / deltavaltime;
        rotationpersecond = deltaperms * 1000f;
        if (rotationpersecond > 0.1f) {   
            timerstartresistance = 1f;
        }
    }

    public void Update()
    {
        cumulativecrankrev.text = "cumulative crank rev:\n" + pluginscript.cumulative_crank_revs.ToString("F3");
        lastcrankeventtime.text = "last crank event time:\n" + pluginscript.last_crank_event_time.ToString("F3");

        // Comparing with the previous frame's state plays the sound only on the change from
        // subscribed to not subscribed.
        bool wasconnected = connectedtext.activeSelf;
        connectedtext.SetActive(pluginscript.getissubscribed());
        if (!connectedtext.activeSelf && wasconnected)
        {
            disconnectedsound.Play();
        }

        int receivedbytescount = pluginscript.getlastreceivedbytescount();
        // A count other than -1 or 5 shows the mode hint; checking activeSelf first runs
        // onfirstvalretrieved only on the frame the hint appears, so such a device is still saved
        // as the auto-connect target.
        if (receivedbytescount != -1 && receivedbytescount != 5)
        {
            if(!pleaseswitchsensormodetext.activeSelf) {
                onfirstvalretrieved();
            }
            pleaseswitchsensormodetext.SetActive(true);
        } else {
            pleaseswitchsensormodetext.SetActive(false);
        }


        // An auto-connect attempt that ended with the plugin idle and unsubscribed is released
        // here, so the block below can start a new scan in the same frame.
        if (canautoconnect && autoconnecting && !pluginscript.isscanningsomething() && !pluginscript.isscanningcharacteristics()  && !pluginscript.getisscanningservices() && !pluginscript.getissubscribed())
        {
            autoconnecting = false;
        }


        // A finished scan gets its final refresh first.
        if (!autoconnecting && canautoconnect && !scanpressed && !pluginscript.isscanningsomething() && !pluginscript.isscanningcharacteristics() && !pluginscript.getisscanningservices() && !pluginscript.getissubscribed())
        {
            scanbtnpressed();
        }




        // When the scan stops, the list gets one last refresh and auto-connect is tried; while
        // scanning with the canvas hidden, the list keeps refreshing here because the canvas
        // branch below does not run.
        if (scanpressed)
        {
            if (!pluginscript.isscanningsomething())
            {
                scanpressed = false;
                updatedeviceslist();
                if (canautoconnect && !autoconnecting)
                {
                    doautoconnect();
                }
            }
            else if (!isshowingcanvas)
            {
                updatedeviceslist();
                if (canautoconnect && !autoconnecting)
                {
                    doautoconnect();
                }
            }
        }

        // A running scan hides the scan button; service or characteristic discovery replaces the
        // sensor canvas with the wait canvas.
        if (isshowingcanvas)
        {
            if (pluginscript.isscanningsomething())
            {
                updatedeviceslist();
                if (canautoconnect && !autoconnecting)
                {
                    doautoconnect();
                }
                scanbtnobj.SetActive(false);
                pleasewaitcanvas.SetActive(false);
                sensorcanvas.SetActive(true);
            }
            else {
                scanbtnobj.SetActive(true);
                pleasewaitcanvas.SetActive(false);
                sensorcanvas.SetActive(true);
            }

            if (pluginscript.getisscanningservices() || pluginscript.isscanningcharacteristics())
            {
                pleasewaitcanvas.SetActive(true);
                sensorcanvas.SetActive(false);
            }
        }
        else {
            pleasewaitcanvas.SetActive(false);
            sensorcanvas.SetActive(false);
        }

        updatesensorlistinteractablestate();

        calcrpm();
    }

    /// <summary>
    /// While subscribed, disables the button whose label matches the connected device's name and
    /// enables all others, so the connected device can't be selected again.
    /// </summary>
    private void updatesensorlistinteractablestate()
    {
        int buttoncount = devicelistparent.transform.childCount;
        for (int i1 = 0; i1 < buttoncount; i1++) {

            string foundsensorname = devicelistparent.transform.GetChild(i1).GetChild(0).GetComponent<Text>().text;
            if (pluginscript.getissubscribed() && foundsensorname == lastselectedactualdevicenameafterfirstval)
            {
                devicelistparent.transform.GetChild(i1).GetComponent<Button>().interactable = false;
            }
            else {
                devicelistparent.transform.GetChild(i1).GetComponent<Button>().interactable = true;
            }
        }
    }

    /// <summary>
    /// Selects the first scanned device whose key equals the saved id and whose name is non-empty;
    /// entries without a name are ignored.
    /// </summary>
    void doautoconnect()
    {
        if (!canautoconnect || autoconnecting)
        {
            return;
        }

        string lastconndeviceid = PlayerPrefs.GetString("lastconnecteddeviceid");

        Dictionary<string, Dictionary<string, string>> currentdevices = pluginscript.getcurrentlyscanneddevices();
        for(int i1=0;i1< currentdevices.Count;i1++)
        {
            KeyValuePair<string, Dictionary<string, string>> theelement = currentdevices.ElementAt(i1);

            if(theelement.Value["name"] != "" && theelement.Key == lastconndeviceid)
            {
                autoconnecting = true;
                selectdevice(theelement.Key, theelement.Value["name"]);
                break;
            }
        }
    }

    private void updatedeviceslist()
    {
        Dictionary<string, Dictionary<string, string>> currentdevices = pluginscript.getcurrentlyscanneddevices();
        bool isalreadyshown = false;

        for (int i1 = 0; i1 < currentdevices.Count; i1++)
        {
            KeyValuePair<string, Dictionary<string, string>> theelement = currentdevices.ElementAt(i1);

            // Checks whether the connected device already appears under the saved id with its
            // name.
            if (theelement.Value["name"] != "" && lastselectedactualdevicenameafterfirstval != "" && pluginscript.getissubscribed() && theelement.Value["name"] == lastselectedactualdevicenameafterfirstval && theelement.Key == PlayerPrefs.GetString("lastconnecteddeviceid")) {
                isalreadyshown = true;
                break;
            }
        }
        // If it doesn't, an entry with that name is written into the dictionary under the saved
        // id, so the connected device keeps a button even when the scan did not report it.
        if (!isalreadyshown && lastselectedactualdevicenameafterfirstval != "" && pluginscript.getissubscribed())
        {
            Dictionary<string, string> connecteddevice = new Dictionary<string, string>();
            connecteddevice.Add("name", lastselectedactualdevicenameafterfirstval);
            connecteddevice.Add("isConnectable", "True");
            currentdevices[PlayerPrefs.GetString("lastconnecteddeviceid")] = connecteddevice;
        }

        int validdevicecount = 0;
        for (int i1 = 0; i1 < currentdevices.Count; i1++)
        {
            KeyValuePair<string, Dictionary<string, string>> theelement = currentdevices.ElementAt(i1);

            if (theelement.Value["name"] != "")
            {
                validdevicecount++;
            }

        }
        // Rebuilds only when the named count grew; going from 3 to 3 or to 2 named devices leaves
        // the existing buttons in place.
        if(olddevicecount >= validdevicecount)
        {
            return;
        }
        olddevicecount = validdevicecount;

        // Children are destroyed from last to first.
        for (int i1 = devicelistparent.transform.childCount - 1; i1 >= 0; i1--) {
            Destroy(devicelistparent.transform.GetChild(i1).gameObject);
        }

        for (int i1 = 0; i1 < currentdevices.Count; i1++)
        {
            KeyValuePair<string, Dictionary<string, string>> thedevice = currentdevices.ElementAt(i1);

            if (thedevice.Value["name"] != "")
            {
                GameObject devicebtn = GameObject.Instantiate(devicenamebtn);
                devicebtn.transform.SetParent(devicelistparent.transform, false);
                devicebtn.transform.GetChild(0).GetComponent<Text>().text = thedevice.Value["name"];
                // thedevice is declared inside the loop body, so each listener captures its own
                // device.
                devicebtn.GetComponent<Button>().onClick.AddListener
                    (() => {
                        selectdevice(thedevice.Key, thedevice.Value["name"]);
                    });

                if (pluginscript.getissubscribed() && lastselectedactualdevicenameafterfirstval == thedevice.Value["name"])
                {
                    devicebtn.GetComponent<Button>().interactable = false;
                }
            }
        }
    }

    /// <summary>
    /// A hidden scan button means a scan is running, so the scan is toggled off before asking the
    /// plugin to connect; the id and name stay pending until onfirstvalretrieved commits them.
    /// </summary>
    private void selectdevice(string deviceidtoconnect, string theactualdevicename)
    {
        if (!scanbtnobj.activeSelf)
        {
            pluginscript.StartStopDeviceScan();
        }

        autoconnecting = true;
        lastselecteddeviceid = deviceidtoconnect;
        lastselectedactualdevicename = theactualdevicename;
        pluginscript.SelectDevice(deviceidtoconnect);
    }

    /// <summary>
    /// Resetting olddevicecount to -1 makes the next updatedeviceslist rebuild the buttons from the
    /// cleared device set.
    /// </summary>
    public void scanbtnpressed()
    {
        connectedtext.SetActive(false);
        scanpressed = true;
        pluginscript.clearalldevices();
        pluginscript.StartStopDeviceScan();
        olddevicecount = -1;
        onscanbuttonpressedevent?.Invoke();
    }

    /// <summary>
    /// Nothing in this class sets isshowingcanvas back to true, so both canvases stay hidden
    /// afterwards.
    /// </summary>
    public void onresumebtnpressed()
    {
        isshowingcanvas = false;
    }
}
