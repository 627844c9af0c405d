// Stand-in for Kerbal Space Program's own classes: only the members the mod calls, doing their plain work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Flight
    }

    public readonly Startup startup;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
    }
}

public class EventVoid
{
    private readonly List<Action> handlers = new List<Action>();

    public void Add(Action handler) => handlers.Add(handler);
    public void Remove(Action handler) => handlers.Remove(handler);

    public void Fire()
    {
        foreach (Action handler in handlers.ToArray()) handler();
    }
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
}

/// <summary>Textures by their url (path below GameData, no extension), as KSP loads them at start.</summary>
public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();

    /// <summary>The GameData folder: KSP's is in its install, the stand-in's beside the program.</summary>
    public string gameDataPath = Path.Combine(AppContext.BaseDirectory, "GameData");

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        string file = Path.Combine(gameDataPath, url + ".png");
        if (!File.Exists(file)) return null;
        byte[] png = File.ReadAllBytes(file);   // The PNG header holds width and height, big-endian, at bytes 16 and 20.
        Func<int, int> at = i => (png[i] << 24) | (png[i + 1] << 16) | (png[i + 2] << 8) | png[i + 3];
        return new Texture2D(at(16), at(20), TextureFormat.RGBA32, false) { name = url };
    }
}

/// <summary>A curve of keys, linear between them and held at the ends.</summary>
public class FloatCurve
{
    private readonly SortedList<float, float> keys = new SortedList<float, float>();

    public void Add(float time, float value) => keys[time] = value;

    public float Evaluate(float time)
    {
        if (keys.Count == 0) return 0f;
        int i = keys.Keys.Count(k => k <= time);
        if (i == 0) return keys.Values[0];
        if (i == keys.Count) return keys.Values[i - 1];
        float t0 = keys.Keys[i - 1], t1 = keys.Keys[i];
        return Mathf.Lerp(keys.Values[i - 1], keys.Values[i], (time - t0) / (t1 - t0));
    }
}

public class PartModule
{
    public bool isEnabled = true;
}

public class ModuleEngines : PartModule
{
    public bool EngineIgnited = true, flameout, useEngineResponseTime;
    public float maxThrust, thrustPercentage = 100f, propellantReqMet = 100f;
    public FloatCurve atmosphereCurve = new FloatCurve();

    // Jet engines: flow and Isp multipliers.
    public float multFlow = 1f, multIsp = 1f, flowMultCap = float.MaxValue, flowMultCapSharpness = 2f, CLAMP = 0.01f;
    public bool atmChangeFlow, useAtmCurve, useVelCurve, useAtmCurveIsp, useVelCurveIsp;
    public FloatCurve atmCurve = new FloatCurve(), velCurve = new FloatCurve(), atmCurveIsp = new FloatCurve(), velCurveIsp = new FloatCurve();
}

public class Part
{
    public List<PartModule> Modules = new List<PartModule>();
}

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
}

public class Vessel
{
    public List<Part> Parts = new List<Part>();
    public double totalMass, staticPressurekPa, atmDensity, mach;

    /// <summary>Centre of mass, about the centre of the body it flies by.</summary>
    public Vector3d CoM;
}

public static class FlightGlobals
{
    /// <summary>The gravitational parameter (m^3/s^2) of the body the vessel flies by: Kerbin's.</summary>
    public const double GravParameter = 3.5316e12;

    public static Vessel ActiveVessel;

    /// <summary>Gravity at a position about the body's centre, pointing at it.</summary>
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        double k = -GravParameter / Math.Pow(pos.magnitude, 3);
        return new Vector3d(pos.x * k, pos.y * k, pos.z * k);
    }
}

namespace KSP.UI.Screens
{
    /// <summary>The toolbar.</summary>
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes
        {
            FLIGHT = 1
        }

        public static bool Ready;
        public static ApplicationLauncher Instance;

        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Action onTrue, Action onFalse, Action onHover, Action onHoverOut,
            Action onEnable, Action onDisable, AppScenes visibleInScenes, Texture2D texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton
            {
                onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture
            };
            buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => buttons.Remove(button);
    }

    public class ApplicationLauncherButton
    {
        public Action onTrue, onFalse;
        public ApplicationLauncher.AppScenes scenes;
        public Texture2D texture;
        public bool isOn;

        public void SetTrue(bool makeCall)
        {
            isOn = true;
            if (makeCall) onTrue?.Invoke();
        }

        public void SetFalse(bool makeCall)
        {
            isOn = false;
            if (makeCall) onFalse?.Invoke();
        }

        /// <summary>The player's click: turns the button on, or off again.</summary>
        public void Click()
        {
            if (isOn) SetFalse(true);
            else SetTrue(true);
        }
    }
}

namespace KSP.UI.Screens.Flight
{
    public class RotationalGauge : MonoBehaviour
    {
        public float minRot, maxRot, minValue, maxValue, logarithmic;
        public Vector3 rotationAxis;
        public RectTransform pointer;
    }

    public class ThrottleGauge : MonoBehaviour
    {
        public RotationalGauge gauge;
    }
}
