// The start: Unity's part for the scripts, and no more.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds the UI under canvas by hand and plugs it into customuiscript's fields, then acts as the
/// engine: it calls Awake, Start, Update and OnDestroy on the behaviours by reflection, and reads
/// the canvas back as text for the console or the tests.
/// </summary>
public class scene : IDisposable
{
    public GameObject canvas = new GameObject("canvas");
    public AudioSource disconnectedsound;
    /// <summary>
    /// Lifecycle methods run in this order, so on each frame handlepluginscript's Update comes
    /// before customuiscript's and the info box's.
    /// </summary>
    private List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    /// <summary>
    /// The clock does not run until the first frame(), and that is what marks Start as still due.
    /// </summary>
    private Stopwatch frameclock = new Stopwatch();

    public scene()
    {
        handlepluginscript pluginscript = new GameObject("plugin").AddComponent<handlepluginscript>();
        customuiscript ui = new GameObject("ui").AddComponent<customuiscript>();
        behaviours.Add(pluginscript);
        behaviours.Add(ui);
        ui.pluginscript = pluginscript;
        ui.sensorcanvas = child(canvas, "sensor canvas");
        ui.scanbtnobj = button(ui.sensorcanvas, "Scan", ui.scanbtnpressed);
        button(ui.sensorcanvas, "Resume", ui.onresumebtnpressed);
        ui.devicelistparent = child(ui.sensorcanvas, "device list");
        ui.pleasewaitcanvas = child(canvas, "please wait canvas");
        label(ui.pleasewaitcanvas, "please wait");
        ui.cumulativecrankrev = label(canvas, "");
        ui.lastcrankeventtime = label(canvas, "");
        ui.calculatedspeed = label(canvas, "");
        ui.connectedtext = label(canvas, "connected").gameObject;
        ui.connectedtext.SetActive(false);
        ui.pleaseswitchsensormodetext = label(canvas, "please switch the sensor to cadence mode").gameObject;
        ui.pleaseswitchsensormodetext.SetActive(false);
        // It sits under canvas, so screen() lists it; the plugin and ui objects have no parent and
        // never show.
        infoboxscript infobox = child(canvas, "info box").AddComponent<infoboxscript>();
        infobox.text1 = label(infobox.gameObject, "");
        infobox.text2 = label(infobox.gameObject, "");
        behaviours.Add(infobox);
        disconnectedsound = ui.disconnectedsound = new GameObject("disconnected sound").AddComponent<AudioSource>();
        // The prefab stays out of the scene.
        ui.devicenamebtn = button(null, "", null);
        ui.devicenamebtn.name = "device button";
        // Awake runs here, after every field above is set; the AudioSource is not in behaviours
        // and gets no calls.
        call("Awake");
    }

    private static GameObject child(GameObject parent, string name)
    {
        GameObject theobject = new GameObject(name);
        // A null parent leaves the object a root outside canvas, where screen() and click() never
        // see it; the prefab relies on that.
        theobject.transform.SetParent(parent?.transform, false);
        return theobject;
    }

    private static Text label(GameObject parent, string text)
    {
        Text thetext = child(parent, "text").AddComponent<Text>();
        thetext.text = text;
        return thetext;
    }

    // A Button with its label Text as child 0.
    private static GameObject button(GameObject parent, string text, UnityAction onclick)
    {
        GameObject thebutton = child(parent, "button");
        thebutton.AddComponent<Button>().onClick.AddListener(onclick);
        label(thebutton, text);
        return thebutton;
    }

    private void call(string method)
    {
        foreach (MonoBehaviour thebehaviour in behaviours)
        {
            // A behaviour without the method is skipped; private methods are found only on the
            // behaviour's own type, not on a base class.
            thebehaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(thebehaviour, null);
        }
    }

    // Start runs before the first frame; Time.deltaTime is the real length of the frame.
    public void frame()
    {
        if (!frameclock.IsRunning)
        {
            call("Start");
            frameclock.Start();
        }
        // On the first frame the clock has only just started, so deltaTime is about 0; after that
        // it counts everything since the previous frame, time spent waiting on the console
        // included.
        Time.deltaTime = (float)frameclock.Elapsed.TotalSeconds;
        frameclock.Restart();
        call("Update");
    }

    public void wait(double seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // A frame runs about every 20 ms until the time is up, so wait(0.1) gives about five
        // frames; zero or less runs none.
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(20);
            frame();
        }
    }

    private static IEnumerable<(Transform, int)> visible(Transform parent, int depth)
    {
        if (!parent.gameObject.activeSelf)
        {
            return Enumerable.Empty<(Transform, int)>();
        }
        // The order is pre-order and depth first, with each parent before its children; an
        // inactive object hides its whole subtree.
        return Enumerable.Range(0, parent.childCount).SelectMany(i1 => visible(parent.GetChild(i1), depth + 1)).Prepend((parent, depth));
    }

    // Clicks the visible, interactable button with that label and runs one frame; false if none.
    public bool click(string text)
    {
        Button thebutton = visible(canvas.transform, 0).Select(v => v.Item1.GetComponent<Button>())
            .FirstOrDefault(b => b != null && b.interactable && b.transform.GetChild(0).GetComponent<Text>().text == text);
        thebutton?.onClick.Invoke();
        // The frame runs even when no button matched.
        frame();
        return thebutton != null;
    }

    // Each visible object, indented by depth, with its text.
    public string screen()
    {
        StringBuilder lines = new StringBuilder();
        foreach ((Transform theobject, int depth) in visible(canvas.transform, 0))
        {
            Text thetext = theobject.GetComponent<Text>();
            Button thebutton = theobject.GetComponent<Button>();
            // A Text shows its text and anything else its name, with two spaces per depth: a
            // button under sensor canvas gives "    button" and then "      Scan".
            lines.Append(' ', depth * 2).Append(thetext != null ? thetext.text.Replace("\n", " ") : theobject.gameObject.name);
            lines.Append(thebutton != null && !thebutton.interactable ? " [disabled]\n" : "\n");
        }
        return lines.ToString();
    }

    public void Dispose()
    {
        call("OnDestroy");
    }
}

public class Program
{
    /// <summary>
    /// `wait S` runs frames for S seconds, any other line clicks the button with that label.
    /// </summary>
    public static void Main()
    {
        using (scene thescene = new scene())
        {
            // This first frame runs Start before the first screen is printed.
            thescene.frame();
            Console.Write(thescene.screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith("wait "))
                {
                    // A number that does not parse throws and ends the program.
                    thescene.wait(double.Parse(line.Substring(5), CultureInfo.InvariantCulture));
                }
                else if (!thescene.click(line))
                {
                    Console.WriteLine("no button " + line);
                }
                Console.Write("== " + line + "\n" + thescene.screen());
            }
        }
    }
}
