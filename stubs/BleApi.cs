// Stand-in for the Windows BLE plugin BleWinrtDll and the sensors around it, in real time: the members
// that handlepluginscript calls. The sensors are those of sensors.txt, or of the file BLE_SENSORS names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

public class BleApi
{
    public enum ScanStatus { PROCESSING, AVAILABLE, FINISHED };

    public struct DeviceUpdate
    {
        public string id;
        public bool isConnectable;
        public bool isConnectableUpdated;
        public string name;
        public bool nameUpdated;
    }

    public struct Service { }

    public struct Characteristic { }

    public struct BLEData
    {
        public byte[] buf;
        public short size;
    }

    public struct ErrorMessage
    {
        public string msg;
    }

    private record sensor(string id, string name, byte[][] notifications);

    // What a Cycling Speed and Cadence sensor offers to subscribe to.
    private const string cscservice = "{00001816-0000-1000-8000-00805f9b34fb}";
    private const string cscmeasurement = "{00002a5b-0000-1000-8000-00805f9b34fb}";
    private static Stopwatch clock = Stopwatch.StartNew();
    private static List<sensor> sensors = new List<sensor>();
    private static List<sensor> advertising = new List<sensor>();
    private static int reported, delivered;
    private static double scanstart, discoverystart, subscribestart;
    private static sensor subscribed;
    private static string error = "Ok";

    private static double now()
    {
        return clock.Elapsed.TotalSeconds;
    }

    // Reads the sensors anew; the connected one does not advertise, so the scan leaves it out.
    public static void StartDeviceScan()
    {
        string path = Environment.GetEnvironmentVariable("BLE_SENSORS") ?? Path.Combine(AppContext.BaseDirectory, "sensors.txt");
        sensors.Clear();
        foreach (string line in File.ReadAllLines(path))
        {
            string[] parts = line.Split('#')[0].Split('|');
            if (parts.Length == 3)
            {
                sensors.Add(new sensor(parts[0].Trim(), parts[1].Trim(), parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Convert.FromHexString).ToArray()));
            }
        }
        advertising = sensors.Where(s => s.id != subscribed?.id).ToList();
        reported = 0;
        scanstart = now();
    }

    // One sensor every half second, then the scan finishes.
    public static ScanStatus PollDevice(ref DeviceUpdate device, bool block)
    {
        if (reported == advertising.Count)
        {
            return ScanStatus.FINISHED;
        }
        if (now() - scanstart < (reported + 1) * 0.5)
        {
            return ScanStatus.PROCESSING;
        }
        sensor thesensor = advertising[reported++];
        device.id = thesensor.id;
        device.name = thesensor.name;
        device.nameUpdated = thesensor.name != "";
        device.isConnectable = true;
        device.isConnectableUpdated = true;
        return ScanStatus.AVAILABLE;
    }

    public static void StopDeviceScan()
    {
        advertising.Clear();
    }

    public static void ScanServices(string deviceId)
    {
        discoverystart = now();
    }

    // Discovery takes half a second and, as the file names no services, finds none.
    public static ScanStatus PollService(out Service service, bool block)
    {
        service = new Service();
        return now() - discoverystart < 0.5 ? ScanStatus.PROCESSING : ScanStatus.FINISHED;
    }

    public static void ScanCharacteristics(string deviceId, string serviceId)
    {
        discoverystart = now();
    }

    public static ScanStatus PollCharacteristic(out Characteristic characteristic, bool block)
    {
        characteristic = new Characteristic();
        return now() - discoverystart < 0.5 ? ScanStatus.PROCESSING : ScanStatus.FINISHED;
    }

    // Replaces any subscription; only a sensor of the file, with the CSC UUIDs, can be subscribed to.
    public static bool SubscribeCharacteristic(string deviceId, string serviceId, string characteristicId, bool block)
    {
        subscribed = sensors.Find(s => s.id == deviceId && serviceId == cscservice && characteristicId == cscmeasurement);
        delivered = 0;
        subscribestart = now();
        if (subscribed == null)
        {
            error = "could not subscribe to " + deviceId;
        }
        return subscribed != null;
    }

    // One notification a second.
    public static bool PollData(out BLEData data, bool block)
    {
        data = new BLEData();
        if (subscribed == null || delivered == subscribed.notifications.Length || now() - subscribestart < delivered + 1)
        {
            return false;
        }
        data.buf = subscribed.notifications[delivered++];
        data.size = (short)data.buf.Length;
        return true;
    }

    // Gives the latest error once, then "Ok". A second after its last notification the sensor goes
    // out of range.
    public static void GetError(out ErrorMessage buf)
    {
        if (subscribed != null && delivered == subscribed.notifications.Length && now() - subscribestart >= delivered + 1)
        {
            error = subscribed.name + " went out of range";
            subscribed = null;
        }
        buf.msg = error;
        error = "Ok";
    }

    public static void Quit()
    {
        subscribed = null;
    }
}
