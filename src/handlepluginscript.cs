using System.Collections.Generic;
using UnityEngine;

public class handlepluginscript : MonoBehaviour
{
    // The Cycling Speed and Cadence service and its measurement characteristic, in the plugin's form.
    private const string cscserviceuuid = "{00001816-0000-1000-8000-00805f9b34fb}";
    private const string cscmeasurementuuid = "{00002a5b-0000-1000-8000-00805f9b34fb}";
    public float cumulative_crank_revs = 0f;
    public float last_crank_event_time = 0f;
    private bool scanningdevices = false;
    private bool scanningservices = false;
    private bool scanningcharacteristics = false;
    private bool issubscribed = false;
    private bool firstvalsent = false;
    private int lastreceivedbytescount = -1;
    private string selecteddeviceid = "";
    private Dictionary<string, Dictionary<string, string>> devices = new Dictionary<string, Dictionary<string, string>>();

    public void StartStopDeviceScan()
    {
        if (scanningdevices)
        {
            BleApi.StopDeviceScan();
        }
        else
        {
            BleApi.StartDeviceScan();
        }
        scanningdevices = !scanningdevices;
    }

    /// <summary>
    /// Ends any subscription and starts service discovery; Update then finds the characteristic and
    /// subscribes to it.
    /// </summary>
    public void SelectDevice(string deviceid)
    {
        issubscribed = false;
        lastreceivedbytescount = -1;
        selecteddeviceid = deviceid;
        BleApi.ScanServices(deviceid);
        scanningservices = true;
    }

    public bool isscanningsomething()
    {
        return scanningdevices;
    }

    public bool getisscanningservices()
    {
        return scanningservices;
    }

    public bool isscanningcharacteristics()
    {
        return scanningcharacteristics;
    }

    public bool getissubscribed()
    {
        return issubscribed;
    }

    public int getlastreceivedbytescount()
    {
        return lastreceivedbytescount;
    }

    /// <summary>
    /// The dictionary itself, not a copy: customuiscript writes the connected device back into it.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> getcurrentlyscanneddevices()
    {
        return devices;
    }

    public void clearalldevices()
    {
        devices.Clear();
    }

    /// <summary>
    /// Polls the plugin. Each step starts the next on the frame it finishes: customuiscript takes a
    /// frame with neither a discovery nor a subscription for a failed attempt.
    /// </summary>
    void Update()
    {
        if (scanningdevices)
        {
            BleApi.ScanStatus status;
            BleApi.DeviceUpdate res = new BleApi.DeviceUpdate();
            while ((status = BleApi.PollDevice(ref res, false)) == BleApi.ScanStatus.AVAILABLE)
            {
                if (!devices.ContainsKey(res.id))
                {
                    devices[res.id] = new Dictionary<string, string>() { { "name", "" }, { "isConnectable", "False" } };
                }
                if (res.nameUpdated)
                {
                    devices[res.id]["name"] = res.name;
                }
                if (res.isConnectableUpdated)
                {
                    devices[res.id]["isConnectable"] = res.isConnectable.ToString();
                }
            }
            scanningdevices = status != BleApi.ScanStatus.FINISHED;
        }

        // What discovery finds is not checked: a sensor without the CSC UUIDs fails the subscription.
        if (scanningservices)
        {
            BleApi.Service service;
            if (BleApi.PollService(out service, false) == BleApi.ScanStatus.FINISHED)
            {
                scanningservices = false;
                scanningcharacteristics = true;
                BleApi.ScanCharacteristics(selecteddeviceid, cscserviceuuid);
            }
        }

        if (scanningcharacteristics)
        {
            BleApi.Characteristic characteristic;
            if (BleApi.PollCharacteristic(out characteristic, false) == BleApi.ScanStatus.FINISHED)
            {
                scanningcharacteristics = false;
                BleApi.SubscribeCharacteristic(selecteddeviceid, cscserviceuuid, cscmeasurementuuid, false);
                issubscribed = true;
                firstvalsent = false;
                infoboxscript.minstance.Log("subscribed to " + selecteddeviceid);
            }
        }

        if (issubscribed)
        {
            BleApi.BLEData data;
            while (BleApi.PollData(out data, false))
            {
                lastreceivedbytescount = data.size;
                // A cadence measurement: flags, uint16 cumulative crank revolutions, uint16 last crank
                // event time, little-endian.
                if (data.size == 5)
                {
                    cumulative_crank_revs = data.buf[1] | data.buf[2] << 8;
                    last_crank_event_time = data.buf[3] | data.buf[4] << 8;
                    if (!firstvalsent)
                    {
                        firstvalsent = true;
                        BleTest.raisefirstvalretrieved();
                    }
                }
            }
        }

        // Any plugin error ends the subscription; that is how a lost sensor shows.
        BleApi.ErrorMessage error;
        BleApi.GetError(out error);
        if (error.msg != "Ok")
        {
            issubscribed = false;
            infoboxscript.minstance.Log(error.msg);
        }
    }

    void OnDestroy()
    {
        BleApi.Quit();
    }
}
