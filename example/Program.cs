// The start: plays the player. Flies a vessel of the mass and engines given on the command line in the
// stand-in KSP flight scene (stubs/), with the mod loaded from GameData, and prints what it shows.
using System;
using System.Globalization;
using System.Linq;
using KSP.UI.Screens;
using KSP.UI.Screens.Flight;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

double[] numbers = args.Select(a => double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : double.NaN).ToArray();
if (numbers.Length < 2 || numbers.Any(double.IsNaN))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- MASS_T THRUST_KN [THRUST_KN ...]");
    return 2;
}

// On Kerbin's launch pad: sea level, 1 atm, 600 km from Kerbin's centre (gravity 9.81 m/s^2).
Vessel vessel = new Vessel { totalMass = numbers[0], staticPressurekPa = 101.325, atmDensity = 1.225, CoM = new Vector3d(0, 600000, 0) };
foreach (double thrust in numbers.Skip(1))
{
    // Isp 320 s in vacuum and 280 s at 1 atm: at sea level an engine gives 7/8 of its vacuum thrust.
    ModuleEngines engine = new ModuleEngines { maxThrust = (float)thrust };
    engine.atmosphereCurve.Add(0f, 320f);
    engine.atmosphereCurve.Add(1f, 280f);
    Part part = new Part();
    part.Modules.Add(engine);
    vessel.Parts.Add(part);
}

FlightScene.Enter(vessel);
FlightScene.RunFrames(10);
ApplicationLauncherButton toolbarButton = ApplicationLauncher.Instance.buttons.Single();
Console.WriteLine($"Toolbar: {ApplicationLauncher.Instance.buttons.Count} button, icon {toolbarButton.texture.name} ({toolbarButton.texture.width}x{toolbarButton.texture.height})");
PrintNeedles();

toolbarButton.Click();
Console.WriteLine($"Clicked the toolbar button: panel {Shown("TWRMarkerPanel")}");
foreach (string twr in new[] { "1.25", "1.50", "2.00" })
{
    GameObject toggle = FlightScene.Find("Toggle_TWR " + twr);
    toggle.GetComponent<Button>().onClick.Invoke();
    Console.WriteLine($"Clicked its TWR {twr} button: it reads \"{toggle.GetComponentsInChildren<Text>()[0].text}\"");
}
FlightScene.RunFrames(10);
PrintNeedles();

RectTransform panel = FlightScene.Find("TWRMarkerPanel").GetComponent<RectTransform>();
Vector2 before = panel.anchoredPosition;
FlightScene.Find("TitleBar").GetComponent<IDragHandler>().OnDrag(new PointerEventData { delta = new Vector2(-100f, 50f) });
Console.WriteLine($"Dragged the title bar by (-100, 50): panel from ({before.x}, {before.y}) to ({panel.anchoredPosition.x}, {panel.anchoredPosition.y})");

FlightScene.Find("CloseButton").GetComponent<Button>().onClick.Invoke();
Console.WriteLine($"Clicked X: panel {Shown("TWRMarkerPanel")}, toolbar button {(toolbarButton.isOn ? "on" : "off")}");

FlightScene.Leave();
Console.WriteLine($"Left flight: {ApplicationLauncher.Instance.buttons.Count} toolbar buttons, panel {(FlightScene.Find("TWRMarkerPanel") == null ? "gone" : "left")}");
return 0;

string Shown(string name) => FlightScene.Find(name).activeSelf ? "shown" : "hidden";

void PrintNeedles()
{
    RotationalGauge gauge = FlightScene.ThrottleGauge.gauge;
    foreach (string needle in new[] { "TWRMarkerNeedle_1_00", "TWRMarkerNeedle_1_25", "TWRMarkerNeedle_1_50", "TWRMarkerNeedle_2_00" })
    {
        GameObject needleObject = FlightScene.Find(needle);
        float angle = needleObject.GetComponent<RectTransform>().localRotation.angle;
        float throttle = (angle - gauge.minRot) / (gauge.maxRot - gauge.minRot);
        string at = throttle > 1f ? "red zone" : $"throttle {throttle:P1}";
        Console.WriteLine(needleObject.activeSelf ? $"  {needle}: shown, {angle:F1} degrees, {at}" : $"  {needle}: hidden");
    }
}
