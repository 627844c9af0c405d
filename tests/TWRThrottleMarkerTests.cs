// The mod's jobs (shared/JOBS.md), each run through the stand-in host as KSP joins the mod, then the rules they rest on.
using System;
using System.IO;
using KSP.UI.Screens;
using KSP.UI.Screens.Flight;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TWRThrottleMarkerTests
{
    /// <summary>
    /// The needles in order of TWR 1.00, 1.25, 1.50 and 2.00; the tests index them, with 0 for TWR
    /// 1.00.
    /// </summary>
    private static readonly string[] Needles = { "TWRMarkerNeedle_1_00", "TWRMarkerNeedle_1_25", "TWRMarkerNeedle_1_50", "TWRMarkerNeedle_2_00" };
    /// <summary>
    /// xUnit builds a new instance for each test, so each test's log holds only what the mod
    /// printed during that test.
    /// </summary>
    private readonly StringWriter log = new StringWriter();

    public TWRThrottleMarkerTests()
    {
        Console.SetOut(log);
    }

    /// <summary>A vessel of the mass (t) at Kerbin's sea-level radius (gravity 9.81), in vacuum unless given air.</summary>
    private static Vessel Vessel(double mass, params ModuleEngines[] engines)
    {
        // 600000 m from the centre gives 3.5316e12 / 600000^2 = 9.81 m/s^2, so 10 t weighs 98.1
        // kN; pressure and density stay 0, which is vacuum.
        Vessel v = new Vessel { totalMass = mass, CoM = new Vector3d(0, 0, 600000) };
        foreach (ModuleEngines e in engines)
        {
            Part p = new Part();
            p.Modules.Add(e);
            v.Parts.Add(p);
        }
        return v;
    }

    /// <summary>A rocket of the vacuum thrust (kN): Isp 300 s in vacuum, 250 s at 1 atm.</summary>
    private static ModuleEngines Rocket(float thrust)
    {
        ModuleEngines e = new ModuleEngines { maxThrust = thrust };
        e.atmosphereCurve.Add(0f, 300f);
        // Keys are in atmospheres, so at 0 kPa the curve gives 300 and the engine its full
        // maxThrust.
        e.atmosphereCurve.Add(1f, 250f);
        return e;
    }

    private static void Fly(Vessel v)
    {
        FlightScene.Enter(v);
        // Ten frames of the default 0.02 s, 0.2 s in all, so the needle has been placed at least
        // once.
        FlightScene.RunFrames(10);
    }

    private static Quaternion Rotation(string needle) => FlightScene.Find(needle).GetComponent<RectTransform>().localRotation;

    private static float Angle(string needle) => Rotation(needle).angle;

    /// <summary>The throttle a needle stands for on the stand-in's linear gauge (90 degrees at 0 to -90 at 1).</summary>
    private static float Throttle(string needle) => (90f - Angle(needle)) / 180f;

    private static void Click(string button) => FlightScene.Find(button).GetComponent<Button>().onClick.Invoke();

    [Fact]
    public void ToolbarButtonIsAddedOnceWithItsIcon()
    {
        Fly(Vessel(10, Rocket(200)));
        // A second ready event must not add a second button.
        GameEvents.onGUIApplicationLauncherReady.Fire();

        ApplicationLauncherButton button = Assert.Single(ApplicationLauncher.Instance.buttons);
        Assert.Equal("TWRThrottleMarker/Textures/toolbar_icon", button.texture.name);
        Assert.Equal(ApplicationLauncher.AppScenes.FLIGHT, button.scenes);
        Assert.DoesNotContain("WARNING", log.ToString());
    }

    [Fact]
    public void FourNeedlesAreClonedBesideThePointerAndThePanelIsHidden()
    {
        Fly(Vessel(10, Rocket(200)));

        // The frame is the stock pointer's parent, so clones placed beside the pointer share it.
        Transform gaugeFrame = FlightScene.ThrottleGauge.transform.parent;
        Color[] colors = { Color.green, Color.yellow, new Color(1f, 0.55f, 0f), Color.red };
        for (int i = 0; i < 4; i++)
        {
            GameObject needle = FlightScene.Find(Needles[i]);
            Assert.Same(gaugeFrame, needle.transform.parent);
            // Only the TWR 1.00 needle starts shown.
            Assert.Equal(i == 0, needle.activeSelf);
            Assert.Equal(colors[i], needle.GetComponent<Image>().color);
            Assert.Equal(0.9f, needle.transform.localScale.x);
            // The clones must not carry the gauge components, or they would be driven as throttle
            // pointers.
            Assert.Null(needle.GetComponent<ThrottleGauge>());
            Assert.Null(needle.GetComponent<RotationalGauge>());
        }
        GameObject panel = FlightScene.Find("TWRMarkerPanel");
        Assert.False(panel.activeSelf);
        Assert.Same(FlightScene.Canvas.transform, panel.transform.parent);
        Assert.Contains("gauge found — minRot=90 maxRot=-90", log.ToString());
    }

    [Fact]
    public void NeedleTurnsToTheThrottleForTwrOneEveryTenthOfASecond()
    {
        // 98.1 kN of weight against 196.2 kN of thrust: TWR 1.00 at half throttle.
        FlightScene.Enter(Vessel(10, Rocket(196.2f)));
        // 98.1 / 196.2 = 0.5. Four frames of 0.03 s leave the needle at its default rotation; the
        // fifth places it.
        FlightScene.RunFrames(4, 0.03f);
        Assert.Equal(default(Quaternion), Rotation(Needles[0]));

        FlightScene.RunFrames(1, 0.03f);
        Assert.Equal(0.5f, Throttle(Needles[0]), 3);
    }

    [Fact]
    public void ToolbarButtonAndCloseButtonShowAndHideThePanel()
    {
        Fly(Vessel(10, Rocket(200)));
        ApplicationLauncherButton button = ApplicationLauncher.Instance.buttons[0];
        GameObject panel = FlightScene.Find("TWRMarkerPanel");

        button.Click();
        Assert.True(panel.activeSelf);
        button.Click();
        Assert.False(panel.activeSelf);
        // Turned back on, then closed by X, which must also turn the toolbar button off.
        button.Click();
        Click("CloseButton");
        Assert.False(panel.activeSelf);
        Assert.False(button.isOn);
    }

    [Fact]
    public void MarkerToggleShowsItsNeedleAndRelabelsItself()
    {
        Fly(Vessel(10, Rocket(200)));
        GameObject toggle = FlightScene.Find("Toggle_TWR 1.25");

        Click("Toggle_TWR 1.25");
        Assert.True(FlightScene.Find(Needles[1]).activeSelf);
        // The on colour matches the TWR 1.25 needle's yellow; off is dark grey.
        Assert.Equal(Color.yellow, toggle.GetComponent<Image>().color);
        Assert.Equal("TWR 1.25: ON", toggle.GetComponentsInChildren<Text>()[0].text);

        Click("Toggle_TWR 1.25");
        Assert.False(FlightScene.Find(Needles[1]).activeSelf);
        Assert.Equal(new Color(0.25f, 0.25f, 0.25f), toggle.GetComponent<Image>().color);
        Assert.Equal("TWR 1.25: OFF", toggle.GetComponentsInChildren<Text>()[0].text);
    }

    [Fact]
    public void DraggingTheTitleBarMovesThePanelByPointerOverScale()
    {
        Fly(Vessel(10, Rocket(200)));
        // A drag of (30, -10) at scale 2 moves the panel by (15, -5), so it starts at (-40, 0).
        FlightScene.Canvas.scaleFactor = 2f;

        FlightScene.Find("TitleBar").GetComponent<IDragHandler>().OnDrag(new PointerEventData { delta = new Vector2(30f, -10f) });

        Vector2 position = FlightScene.Find("TWRMarkerPanel").GetComponent<RectTransform>().anchoredPosition;
        Assert.Equal(new Vector2(-25f, -5f), position);
    }

    [Fact]
    public void LeavingFlightRemovesNeedlesPanelHandlerAndButton()
    {
        Fly(Vessel(10, Rocket(200)));

        // Destroys only the addon's object; firing the ready event afterwards checks that the
        // handler is gone and adds no button, while the stock pointer stays.
        UnityEngine.Object.Destroy(FlightScene.Addons[0].gameObject);
        GameEvents.onGUIApplicationLauncherReady.Fire();

        Assert.NotNull(FlightScene.Find("ThrottleGaugePointer"));
        Assert.All(Needles, n => Assert.Null(FlightScene.Find(n)));
        Assert.Null(FlightScene.Find("TWRMarkerPanel"));
        Assert.Empty(ApplicationLauncher.Instance.buttons);
    }

    [Fact]
    public void RocketThrustFollowsItsAtmosphereCurve()
    {
        // At 1 atm the rocket gives 250/300 of its 294.3 kN: TWR 1.00 at 98.1 / 245.25 = 0.4.
        Vessel v = Vessel(10, Rocket(294.3f));
        // 101.325 kPa is 1 atm, where the curve gives Isp 250.
        v.staticPressurekPa = 101.325;
        Fly(v);

        Assert.Equal(0.4f, Throttle(Needles[0]), 3);
    }

    [Fact]
    public void JetThrustFollowsIspFlowAndPropellant()
    {
        // Half density, Mach 1, 0.5 atm: Isp 900/1000 x 0.75 x 0.8 = 0.54, flow 0.6 x 1.5 = 0.9, half the propellant, limiter 50%.
        ModuleEngines jet = new ModuleEngines { maxThrust = 400, useEngineResponseTime = true, propellantReqMet = 50, thrustPercentage = 50 };
        jet.atmosphereCurve.Add(0f, 800f);
        jet.atmosphereCurve.Add(1f, 1000f);
        jet.useAtmCurveIsp = jet.useVelCurveIsp = jet.atmChangeFlow = jet.useAtmCurve = jet.useVelCurve = true;
        Curve(jet.atmCurveIsp, 0.5f, 1f);
        Curve(jet.velCurveIsp, 1f, 0.8f);
        Curve(jet.atmCurve, 0.2f, 1f);
        Curve(jet.velCurve, 1f, 1.5f);
        // A mass of 1 t weighs 9.81 kN, the numerator below.
        Vessel v = Vessel(1, jet);
        // Half of 101.325 kPa and half of 1.225 kg/m^3, so each curve keyed at 0 and 1 is read at
        // its midpoint.
        v.staticPressurekPa = 50.6625;
        v.atmDensity = 0.6125;
        v.mach = 1;
        Fly(v);
        Assert.Equal(9.81f / (400f * 0.54f * 0.9f * 0.5f * 0.5f), Throttle(Needles[0]), 3);

        // Flow 2 at Mach 1 over the cap of 1.2: 1.2 + 0.8 / (2 + 0.8 / 1.2) = 1.5.
        jet = new ModuleEngines { maxThrust = 100, useEngineResponseTime = true, useVelCurve = true, flowMultCap = 1.2f };
        jet.atmosphereCurve.Add(0f, 1000f);
        Curve(jet.velCurve, 1f, 2f);
        v = Vessel(10, jet);
        v.mach = 1;
        Fly(v);
        // 98.1 / 150 = 0.654.
        Assert.Equal(98.1f / 150f, Throttle(Needles[0]), 3);

        // Density 1/1000 of sea level's: flow floored at CLAMP (0.01).
        jet = new ModuleEngines { maxThrust = 100, useEngineResponseTime = true, atmChangeFlow = true };
        jet.atmosphereCurve.Add(0f, 1000f);
        // 0.05 t weighs 0.4905 kN against 100 x 0.01 = 1 kN of thrust.
        v = Vessel(0.05, jet);
        v.atmDensity = 0.001225;
        Fly(v);
        Assert.Equal(0.4905f, Throttle(Needles[0]), 3);
    }

    /// <summary>
    /// Two keys, linear between them and held beyond them.
    /// </summary>
    private static void Curve(FloatCurve curve, float atZero, float atOne)
    {
        curve.Add(0f, atZero);
        curve.Add(1f, atOne);
    }

    [Fact]
    public void OnlyRunningEnginesCountEachByItsThrustLimiter()
    {
        // 392.4 kN at 50% is 196.2 kN; the idle, disabled and flamed-out engines add nothing, so
        // TWR 1.00 needs 98.1 / 196.2 = 0.5.
        ModuleEngines limited = Rocket(392.4f);
        limited.thrustPercentage = 50;
        ModuleEngines idle = Rocket(1000), disabled = Rocket(1000), flamedOut = Rocket(1000);
        idle.EngineIgnited = false;
        disabled.isEnabled = false;
        flamedOut.flameout = true;
        Fly(Vessel(10, limited, idle, disabled, flamedOut));

        Assert.Equal(0.5f, Throttle(Needles[0]), 3);
    }

    [Fact]
    public void LogarithmicGaugeTakesTheLogOfTheThrottle()
    {
        FlightScene.Enter(Vessel(10, Rocket(196.2f)));
        // Set before any frame runs, so every placement uses the logarithmic gauge: log base 0.1
        // of 0.5 is about 0.301, about 35.8 degrees.
        FlightScene.ThrottleGauge.gauge.logarithmic = 0.1f;
        FlightScene.RunFrames(10);

        Assert.Equal(90f - 180f * (float)Math.Log(0.5, 0.1), Angle(Needles[0]), 2);
    }

    [Fact]
    public void UnreachableTwrAndNoThrustParkTheNeedleInTheRedZone()
    {
        // 98.1 / 147.15 = 2/3 for TWR 1.00, but TWR 2.00 would need 196.2 / 147.15 = 1.33, more
        // than full throttle.
        Fly(Vessel(10, Rocket(147.15f)));
        Click("Toggle_TWR 2.00");
        FlightScene.RunFrames(10);
        Assert.Equal(2f / 3f, Throttle(Needles[0]), 3);
        // -105 degrees is 15 degrees past maxRot, the red zone.
        Assert.Equal(-105f, Angle(Needles[3]));

        // With no engines there is no thrust at all, and the needle goes to the red zone too.
        Fly(Vessel(10));
        Assert.Equal(-105f, Angle(Needles[0]));
    }

    [Fact]
    public void NoActiveVesselLeavesTheNeedleUntouched()
    {
        // No active vessel: the needle is cloned but never turned.
        Fly(null);

        Assert.Equal(default(Quaternion), Rotation(Needles[0]));
    }

    [Fact]
    public void GaugeAndToolbarFoundLateAfterWarnings()
    {
        FlightScene.Enter(Vessel(10, Rocket(196.2f)), showFlightUI: false);
        // Without a flight UI the search fails each frame; the warning comes after 300 attempts.
        FlightScene.RunFrames(301);
        Assert.Contains("Could not find ThrottleGauge after 300 attempts", log.ToString());

        FlightScene.ShowFlightUI();
        RotationalGauge gauge = FlightScene.ThrottleGauge.gauge;
        // A gauge with a null field must be reported and must not be cloned from.
        FlightScene.ThrottleGauge.gauge = null;
        FlightScene.RunFrames(1);
        Assert.Contains("Found ThrottleGauge but gauge/pointer is null", log.ToString());
        Assert.Null(FlightScene.Find(Needles[0]));

        FlightScene.ThrottleGauge.gauge = gauge;
        FlightScene.RunFrames(10);
        Assert.Equal(0.5f, Throttle(Needles[0]), 3);
        // Shown late, the flight UI still gets one toolbar button.
        Assert.Single(ApplicationLauncher.Instance.buttons);
    }

    [Fact]
    public void MissingIconAndCanvasWarnAndFallBack()
    {
        FlightScene.Enter(Vessel(10, Rocket(200)));
        // A folder with no icon makes GetTexture return null.
        GameDatabase.Instance.gameDataPath = Path.Combine(Path.GetTempPath(), "NoGameData");
        // Destroys the Canvas component, not its object, so no canvas is found for the panel.
        UnityEngine.Object.Destroy(FlightScene.Canvas);
        FlightScene.RunFrames(1);

        Texture2D icon = ApplicationLauncher.Instance.buttons[0].texture;
        // The fallback icon is 38 by 38 with no name.
        Assert.Equal((38, 38, null), (icon.width, icon.height, icon.name));
        Assert.Contains("Could not load icon at 'TWRThrottleMarker/Textures/toolbar_icon', using placeholder.", log.ToString());
        Assert.Contains("Could not find a parent canvas for the panel.", log.ToString());
        Assert.Null(FlightScene.Find("TWRMarkerPanel"));
        // The needles are still cloned without the panel.
        Assert.NotNull(FlightScene.Find(Needles[0]));
    }
}
