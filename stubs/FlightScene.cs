// Stand-in for KSP's own part as the host: entering the flight scene (its stock flight UI with the throttle
// gauge, and the toolbar), creating each [KSPAddon(Startup.Flight)] class of the plug-ins in GameData,
// running frames and leaving the scene. No rendering: the scene is the objects themselves.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using KSP.UI.Screens.Flight;
using UnityEngine;
using UnityEngine.UI;

public static class FlightScene
{
    public static readonly List<MonoBehaviour> Addons = new List<MonoBehaviour>();
    public static Canvas Canvas;
    public static ThrottleGauge ThrottleGauge;

    /// <summary>Enters flight with the vessel active: a fresh scene, the addons, and (unless told to wait) the flight UI.</summary>
    public static void Enter(Vessel vessel, bool showFlightUI = true)
    {
        Object.live.Clear();
        Addons.Clear();
        Time.deltaTime = 0f;
        GameEvents.onGUIApplicationLauncherReady = new EventVoid();
        GameDatabase.Instance = new GameDatabase();
        ApplicationLauncher.Ready = false;
        ApplicationLauncher.Instance = null;
        FlightGlobals.ActiveVessel = vessel;

        foreach (string plugin in Directory.GetFiles(GameDatabase.Instance.gameDataPath, "*.dll", SearchOption.AllDirectories))
            foreach (System.Type type in Assembly.LoadFrom(plugin).GetTypes())
                if (type.GetCustomAttribute<KSPAddon>()?.startup == KSPAddon.Startup.Flight)
                    Addons.Add((MonoBehaviour)new GameObject(type.Name).AddComponent(type));

        if (showFlightUI) ShowFlightUI();
    }

    /// <summary>Brings up the flight UI: the canvas with the throttle gauge, then the toolbar.</summary>
    public static void ShowFlightUI()
    {
        Canvas = new GameObject("FlightUI").AddComponent<Canvas>();
        GameObject gaugeFrame = new GameObject("ThrottleGauge");
        gaugeFrame.transform.SetParent(Canvas.transform, false);
        GameObject pointer = new GameObject("ThrottleGaugePointer");
        pointer.transform.SetParent(gaugeFrame.transform, false);
        RotationalGauge gauge = pointer.AddComponent<RotationalGauge>();
        gauge.pointer = pointer.AddComponent<RectTransform>();
        pointer.AddComponent<Image>();
        gauge.minRot = 90f;
        gauge.maxRot = -90f;
        gauge.maxValue = 1f;
        gauge.rotationAxis = new Vector3(0f, 0f, 1f);
        ThrottleGauge = pointer.AddComponent<ThrottleGauge>();
        ThrottleGauge.gauge = gauge;

        ApplicationLauncher.Instance = new ApplicationLauncher();
        ApplicationLauncher.Ready = true;
        GameEvents.onGUIApplicationLauncherReady.Fire();
    }

    /// <summary>Runs frames of deltaTime seconds each.</summary>
    public static void RunFrames(int count, float deltaTime = 0.02f)
    {
        Time.deltaTime = deltaTime;
        for (int i = 0; i < count; i++) MonoBehaviour.RunFrame();
    }

    /// <summary>A live object of the scene by its name, shown or hidden; null where there is none.</summary>
    public static GameObject Find(string name)
    {
        return Object.live.FirstOrDefault(g => g.name == name);
    }

    /// <summary>Leaves flight: the addons are destroyed, then the flight UI.</summary>
    public static void Leave()
    {
        foreach (MonoBehaviour addon in Addons) Object.Destroy(addon.gameObject);
        if (Canvas != null) Object.Destroy(Canvas.gameObject);
        ApplicationLauncher.Ready = false;
    }
}
