/*
 * Checks whole user flows the way Main does, by clicking labels, waiting in real time and matching
 * the text of screen(), against the BLE stub's clock, where a scan reports one sensor each half
 * second. PlayerPrefs and the stub keep static state across tests, so start() clears PlayerPrefs
 * first.
 */
using System;
using UnityEngine;
using Xunit;

// One test a job, through the start's scene, on stubs/sensors.txt: a subscription is made 1 s after
// the click, then one notification comes each second.
public class jobtests
{
    private static scene start()
    {
        PlayerPrefs.DeleteAll();
        scene thescene = new scene();
        thescene.frame();
        return thescene;
    }

    /// <summary>
    /// The 1.7 s wait lets the half-second scan steps list the sensor before its button is clicked;
    /// a missing button fails the test here.
    /// </summary>
    private static scene connect(string name)
    {
        scene thescene = start();
        thescene.click("Scan");
        thescene.wait(1.7);
        Assert.True(thescene.click(name));
        return thescene;
    }

    [Fact]
    public void scanlistsnamedsensorsandhidesscanbutton()
    {
        // The event is static, so the handler is removed again before the count is checked, which
        // keeps other tests' clicks out of it.
        int raised = 0;
        Action counter = () => raised++;
        customuiscript.onscanbuttonpressedevent += counter;
        using (scene thescene = start())
        {
            thescene.click("Scan");
            thescene.wait(0.7);
            Assert.Contains("Speed Sensor", thescene.screen());
            Assert.DoesNotContain("Scan", thescene.screen());
            // The Scan button is hidden while scanning and is back by 2.2 s after the click.
            thescene.wait(1.5);
            Assert.Contains("Scan", thescene.screen());
            Assert.Equal(2, thescene.screen().Split("device button").Length - 1);
        }
        customuiscript.onscanbuttonpressedevent -= counter;
        Assert.Equal(1, raised);
    }

    [Fact]
    public void connectshowscadenceremembersanddisablesthesensor()
    {
        using (scene thescene = connect("Cadence Sensor"))
        {
            Assert.Contains("please wait", thescene.screen());
            Assert.DoesNotContain("sensor canvas", thescene.screen());
            // One notification is due about 2 s after the click, 1 s after subscribing, so by 2.5
            // s the first values show.
            thescene.wait(2.5);
            string screen = thescene.screen();
            Assert.Contains("  connected\n", screen);
            Assert.Contains("cumulative crank rev: 1.000\n  last crank event time: 1000.000\n  RPSec: 1.000", screen);
            Assert.Contains("device button [disabled]", screen);
            Assert.Equal("cadence01", PlayerPrefs.GetString("lastconnecteddeviceid"));
            // Scanning again leaves the subscription running: about 4.5 s after the connect click
            // the notifications of 2, 3 and 4 s have come, and the connected device's button stays
            // in the list.
            thescene.click("Scan");
            thescene.wait(2);
            screen = thescene.screen();
            Assert.Contains("cumulative crank rev: 3.000", screen);
            Assert.Contains("device button [disabled]\n        Cadence Sensor", screen);
        }
    }

    [Fact]
    public void speedmodesensorasksforcadencemodeandisremembered()
    {
        using (scene thescene = connect("Speed Sensor"))
        {
            thescene.wait(2.5);
            Assert.Contains("please switch the sensor to cadence mode", thescene.screen());
            Assert.Equal("speed01", PlayerPrefs.GetString("lastconnecteddeviceid"));
        }
    }

    // Lost 1 s after the last notification, as RPSec starts to fall; the info box shows the last two
    // messages.
    [Fact]
    public void lostsensorturnsconnectedoffplaysthesoundandislogged()
    {
        using (scene thescene = connect("Cadence Sensor"))
        {
            thescene.wait(6.5);
            string screen = thescene.screen();
            Assert.DoesNotContain("  connected\n", screen);
            Assert.True(thescene.disconnectedsound.isPlaying);
            Assert.Contains("RPSec: 0.7", screen);
            Assert.Contains("subscribed to cadence01\n    Cadence Sensor went out of range", screen);
        }
    }

    [Fact]
    public void rememberedsensorconnectsatstart()
    {
        PlayerPrefs.DeleteAll();
        PlayerPrefs.SetString("lastconnecteddeviceid", "cadence01");
        using (scene thescene = new scene())
        {
            // No frame() call is needed first, because wait's first frame also runs Start.
            thescene.wait(4);
            Assert.Contains("  connected\n", thescene.screen());
            Assert.Contains("cumulative crank rev: 1.000", thescene.screen());
        }
    }

    [Fact]
    public void resumehidesthesensorcanvas()
    {
        using (scene thescene = start())
        {
            // click() runs a frame after the listener, so the hidden canvas shows without a wait.
            thescene.click("Resume");
            Assert.DoesNotContain("sensor canvas", thescene.screen());
        }
    }
}
