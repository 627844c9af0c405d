using System.Linq;
using KSP.UI.Screens;
using KSP.UI.Screens.Flight;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TWRThrottleMarker
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class TWRThrottleMarker : MonoBehaviour
    {
        private float timer = 0f;
        private const float UpdateInterval = 0.1f; // Seconds between TWR recalculations

        private ThrottleGauge stockGauge = null;
        private RotationalGauge gauge = null;

        // The green 1.00 needle
        private RectTransform markerRect = null;

        // The three additional toggleable needles
        private RectTransform marker125Rect = null;
        private RectTransform marker150Rect = null;
        private RectTransform marker200Rect = null;

        // Which toggleable ("child") markers are currently shown.
        private bool show125Marker = false;
        private bool show150Marker = false;
        private bool show200Marker = false;

        private ApplicationLauncherButton appLauncherButton = null;
        private GameObject panelRoot = null;

        private bool loggedGaugeInfo = false;   // Log once when the gauge is first found.
        private bool loggedCloneComponents = false;   // Log once so we can see what the cloned pointer contains (for troubleshooting).
        private int findAttempts = 0;

        private float cachedRawThrottleRatio = 0f;   // Weight / max thrust at 100% throttle, set by RefreshThrottleRatio().

        // Toolbar icon texture path (no file extension). Recommended dimensions: 38x38.
        private const string IconPath = "TWRThrottleMarker/Textures/toolbar_icon";

        // How many degrees past the gauge's max (100%) position the RED ZONE
        // needle should be placed (i.e. off the scale, into the red area).
        private const float RedZoneOvershootDegrees = 15f;

        private void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(OnAppLauncherReady);
            if (ApplicationLauncher.Ready) OnAppLauncherReady();
        }

        private void OnAppLauncherReady()
        {
            // The ready event can fire again after this call, and Start also calls this directly
            // when the launcher is already ready. The guard keeps it to one toolbar button per
            // instance.
            if (appLauncherButton != null) return;

            Texture2D icon = GameDatabase.Instance.GetTexture(IconPath, false);
            if (icon == null)
            {
                Debug.LogWarning("[TWRThrottleMarker] Could not load icon at '" + IconPath + "', using placeholder.");
                icon = CreatePlaceholderIcon();
            }

            appLauncherButton = ApplicationLauncher.Instance.AddModApplication(
                OnAppLauncherTrue, OnAppLauncherFalse, null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT, icon);
        }

        private void OnAppLauncherTrue() { if (panelRoot != null) panelRoot.SetActive(true); }
        private void OnAppLauncherFalse() { if (panelRoot != null) panelRoot.SetActive(false); }

        private Texture2D CreatePlaceholderIcon()
        {
            Texture2D tex = new Texture2D(38, 38, TextureFormat.RGBA32, false);
            Color fillColor = new Color(0.2f, 0.6f, 0.2f, 1f);
            Color borderColor = Color.white;
            for (int y = 0; y < 38; y++)
                for (int x = 0; x < 38; x++)
                {
                    // A 2-pixel border on each edge: columns and rows 0–1 and 36–37 of the 38.
                    bool isBorder = x < 2 || y < 2 || x >= 36 || y >= 36;
                    tex.SetPixel(x, y, isBorder ? borderColor : fillColor);
                }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds the small in-game panel: a title bar, a close button and
        /// one toggle button per child marker (TWR 1.25, 1.50, 2.00).
        /// </summary>
        private void CreatePanel()
        {
            if (panelRoot != null) return;

            Canvas canvas = gauge.pointer.GetComponentInParent<Canvas>();
            // Without a canvas, panelRoot stays null and the toolbar callbacks then do nothing.
            if (canvas == null)
            {
                Debug.LogWarning("[TWRThrottleMarker] Could not find a parent canvas for the panel.");
                return;
            }

            panelRoot = new GameObject("TWRMarkerPanel");
            panelRoot.transform.SetParent(canvas.transform, false);
            RectTransform panelRect = panelRoot.AddComponent<RectTransform>();
            panelRect.sizeDelta = new Vector2(465f, 240f);
            panelRect.anchorMin = new Vector2(1f, 0.5f);
            panelRect.anchorMax = new Vector2(1f, 0.5f);
            panelRect.pivot = new Vector2(1f, 0.5f);
            panelRect.anchoredPosition = new Vector2(-40f, 0f);
            Image panelBg = panelRoot.AddComponent<Image>();
            panelBg.color = new Color(0f, 0f, 0f, 0.75f);

            // Title bar (also serves as the drag handle).
            GameObject titleBar = new GameObject("TitleBar");
            titleBar.transform.SetParent(panelRoot.transform, false);
            RectTransform titleRect = titleBar.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.sizeDelta = new Vector2(0f, 22.5f);
            titleRect.anchoredPosition = Vector2.zero;
            Image titleBg = titleBar.AddComponent<Image>();
            titleBg.color = new Color(0.15f, 0.15f, 0.15f, 0.9f);
            PanelDragHandler drag = titleBar.AddComponent<PanelDragHandler>();
            drag.targetRect = panelRect;
            drag.canvas = canvas;

            // Title text label.
            GameObject titleTextObj = new GameObject("TitleText");
            titleTextObj.transform.SetParent(titleBar.transform, false);
            RectTransform titleTextRect = titleTextObj.AddComponent<RectTransform>();
            titleTextRect.anchorMin = Vector2.zero;
            titleTextRect.anchorMax = Vector2.one;
            titleTextRect.offsetMin = new Vector2(6f, 0f);
            // The right inset of 22.5 keeps the text clear of the 18-wide close button placed 3 in
            // from the edge (21 in total).
            titleTextRect.offsetMax = new Vector2(-22.5f, 0f);
            Text titleText = titleTextObj.AddComponent<Text>();
            titleText.text = "TWR Marker";
            titleText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            titleText.fontSize = 12;
            titleText.alignment = TextAnchor.MiddleLeft;
            titleText.color = Color.white;

            // Close (X) button at the right end of the title bar.
            GameObject closeButtonObj = new GameObject("CloseButton");
            closeButtonObj.transform.SetParent(titleBar.transform, false);
            RectTransform closeRect = closeButtonObj.AddComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1f, 0.5f);
            closeRect.anchorMax = new Vector2(1f, 0.5f);
            closeRect.pivot = new Vector2(1f, 0.5f);
            closeRect.sizeDelta = new Vector2(18f, 18f);
            closeRect.anchoredPosition = new Vector2(-3f, 0f);
            Image closeBg = closeButtonObj.AddComponent<Image>();
            closeBg.color = new Color(0.6f, 0.15f, 0.15f, 1f);
            Button closeButton = closeButtonObj.AddComponent<Button>();
            closeButton.onClick.AddListener(() =>
            {
                if (panelRoot != null) panelRoot.SetActive(false);
                // Passing true also runs OnAppLauncherFalse, keeping the toolbar button's state in
                // step with the closed panel.
                if (appLauncherButton != null) appLauncherButton.SetFalse(true);
            });

            GameObject closeTextObj = new GameObject("CloseText");
            closeTextObj.transform.SetParent(closeButtonObj.transform, false);
            RectTransform closeTextRect = closeTextObj.AddComponent<RectTransform>();
            closeTextRect.anchorMin = Vector2.zero;
            closeTextRect.anchorMax = Vector2.one;
            closeTextRect.offsetMin = Vector2.zero;
            closeTextRect.offsetMax = Vector2.zero;
            Text closeText = closeTextObj.AddComponent<Text>();
            closeText.text = "X";
            closeText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            closeText.fontSize = 11;
            closeText.alignment = TextAnchor.MiddleCenter;
            closeText.color = Color.white;

            // Content area with toggle buttons, one per child marker.
            GameObject contentObj = new GameObject("Content");
            contentObj.transform.SetParent(panelRoot.transform, false);
            RectTransform contentRect = contentObj.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 0f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            // The top inset of 30 is the 22.5 title bar plus 7.5 padding.
            contentRect.offsetMin = new Vector2(7.5f, 7.5f);
            contentRect.offsetMax = new Vector2(-7.5f, -30f);   // leave room for the title bar
            VerticalLayoutGroup layout = contentObj.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 7.5f;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childAlignment = TextAnchor.UpperLeft;

            CreateMarkerToggleButton(contentObj.transform, "TWR 1.25", Color.yellow,
                marker125Rect, () => show125Marker, v => show125Marker = v);
            CreateMarkerToggleButton(contentObj.transform, "TWR 1.50", new Color(1f, 0.55f, 0f),
                marker150Rect, () => show150Marker, v => show150Marker = v);
            CreateMarkerToggleButton(contentObj.transform, "TWR 2.00", Color.red,
                marker200Rect, () => show200Marker, v => show200Marker = v);

            panelRoot.SetActive(false);   // Hidden until the toolbar button is clicked.
        }

        /// <summary>
        /// Creates a single toggle button for a child marker. The button is
        /// colour-coded to match its needle and toggles both the internal
        /// show flag and the needle's visibility on the gauge.
        /// </summary>
        private void CreateMarkerToggleButton(Transform parent, string label, Color color,
            RectTransform markerNeedle, System.Func<bool> getShow, System.Action<bool> setShow)
        {
            GameObject buttonObj = new GameObject("Toggle_" + label);
            buttonObj.transform.SetParent(parent, false);

            LayoutElement layoutElement = buttonObj.AddComponent<LayoutElement>();
            layoutElement.preferredWidth = 120f;
            layoutElement.preferredHeight = 30f;

            Image buttonImg = buttonObj.AddComponent<Image>();
            Button button = buttonObj.AddComponent<Button>();

            GameObject textObj = new GameObject("Label");
            textObj.transform.SetParent(buttonObj.transform, false);
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            Text buttonText = textObj.AddComponent<Text>();
            buttonText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            buttonText.fontSize = 11;
            buttonText.alignment = TextAnchor.MiddleCenter;
            buttonText.color = Color.white;

            Color offColor = new Color(0.25f, 0.25f, 0.25f, 1f);

            // Refreshes the button's colour + label from the current show flag.
            System.Action refreshVisual = () =>
            {
                bool on = getShow();
                buttonImg.color = on ? color : offColor;
                buttonText.text = label + ": " + (on ? "ON" : "OFF");
            };
            // Set the initial colour and label before any click so the button matches the current
            // flag.
            refreshVisual();

            button.onClick.AddListener(() =>
            {
                // The show flag is read and written through delegates because a lambda cannot hold
                // a reference to a bool field. The needle is switched together with the flag so
                // both stay in step.
                bool newState = !getShow();
                setShow(newState);
                if (markerNeedle != null) markerNeedle.gameObject.SetActive(newState);
                refreshVisual();
            });
        }

        private void Update()
        {
            if (stockGauge == null)
            {
                TryFindGauge();
                return;
            }

            timer += Time.deltaTime;
            if (timer < UpdateInterval) return;
            // Resetting to zero rather than subtracting drops leftover time, so refreshes are at
            // least UpdateInterval apart.
            timer = 0f;

            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;

            RefreshThrottleRatio(v);

            UpdateMarkerPosition(markerRect, ComputeThrottleForTWR(1.00f));
            // Hidden needles are not repositioned. A needle switched on keeps its last rotation
            // until the next refresh, at most one UpdateInterval later.
            if (show125Marker) UpdateMarkerPosition(marker125Rect, ComputeThrottleForTWR(1.25f));
            if (show150Marker) UpdateMarkerPosition(marker150Rect, ComputeThrottleForTWR(1.50f));
            if (show200Marker) UpdateMarkerPosition(marker200Rect, ComputeThrottleForTWR(2.00f));
        }

        /// <summary>
        /// Searches the scene for KSP's stock ThrottleGauge and, once found,
        /// spawns the marker needles and the panel.
        /// </summary>
        private void TryFindGauge()
        {
            findAttempts++;

            stockGauge = FindObjectOfType<ThrottleGauge>();

            if (stockGauge == null)
            {
                if (findAttempts > 300)
                {
                    Debug.LogWarning("[TWRThrottleMarker] Could not find ThrottleGauge after 300 attempts.");
                }
                return;
            }

            gauge = stockGauge.gauge;
            if (gauge == null || gauge.pointer == null)
            {
                Debug.LogWarning("[TWRThrottleMarker] Found ThrottleGauge but gauge/pointer is null.");
                // Clearing stockGauge makes Update retry the search on the next frame instead of
                // using a half-built gauge.
                stockGauge = null;
                return;
            }

            // --- Diagnostic logging (helps adjust the overshoot/clamp) ---
            if (!loggedGaugeInfo)
            {
                Debug.Log(string.Format(
                    "[TWRThrottleMarker] gauge found — minRot={0} maxRot={1} " +
                    "minValue={2} maxValue={3} logarithmic={4} axis={5}",
                    gauge.minRot, gauge.maxRot,
                    gauge.minValue, gauge.maxValue,
                    gauge.logarithmic, gauge.rotationAxis));
                loggedGaugeInfo = true;
            }
            // --------------------------------------------------------------------

            CreateMarkers();
            // CreatePanel must run after CreateMarkers. Each toggle button captures the needle
            // RectTransform it is given when it is built, so building the panel first would leave
            // every button holding null and never showing or hiding its needle.
            CreatePanel();
        }

        /// <summary>
        /// Sums up the maximum thrust of every running engine on the vessel
        /// at 100% throttle under the current atmospheric conditions, and
        /// caches the ratio of the vessel's weight to that thrust.
        /// </summary>
        private void RefreshThrottleRatio(Vessel v)
        {
            double totalMaxThrust = 0;

            // 101.325 kPa is one standard atmosphere and 1.225 kg/m³ is sea-level density, so both
            // values are 1.0 at sea level, matching the reference points used below.
            double pressureAtm = v.staticPressurekPa / 101.325;   // kPa to atmospheres.
            double relDensity = v.atmDensity / 1.225;   // Stock reference air density.
            double mach = v.mach;

            foreach (Part p in v.Parts)
            {
                foreach (ModuleEngines e in p.Modules.OfType<ModuleEngines>())
                {
                    // Only engines that are ignited, enabled and not flamed out contribute.
                    // Engines in stages not yet fired add nothing.
                    if (!e.EngineIgnited || !e.isEnabled || e.flameout) continue;

                    double thrust;   // max thrust this engine can produce right now, at 100% throttle
                    if (e.useEngineResponseTime)
                    {
                        // Isp and flow multipliers relative to their vacuum/static reference values.
                        float ispAtSeaLevelStatic = GetJetIsp(e, 1f, 1f, 0f);
                        // Jet Isp is taken relative to sea-level static conditions (1 atm,
                        // relative density 1, Mach 0). If that reference is zero, the division
                        // gives NaN or infinity, and the factor falls back to 1.
                        float ispFraction = GetJetIsp(e, (float)pressureAtm, (float)relDensity, (float)mach) / ispAtSeaLevelStatic;
                        if (float.IsNaN(ispFraction) || float.IsInfinity(ispFraction)) ispFraction = 1f;

                        float flowModAtSeaLevelStatic = GetJetFlowMod(e, 1f, 0f);
                        // Flow multiplier is likewise taken relative to sea-level static. Example:
                        // 1.2 means 20% more flow than at rest at sea level.
                        float flowModFraction = GetJetFlowMod(e, (float)relDensity, (float)mach) / flowModAtSeaLevelStatic;
                        if (float.IsNaN(flowModFraction) || float.IsInfinity(flowModFraction)) flowModFraction = 1f;

                        // propellantReqMet is a 0–100 percentage; starved engines scale thrust
                        // down proportionally.
                        float propellantMet = e.propellantReqMet / 100f;
                        // Example: maxThrust 200, Isp fraction 0.8, flow fraction 1.2,
                        // propellantReqMet 100 (becomes 1.0) and thrustPercentage 50 (becomes 0.5)
                        // give 200 × 0.8 × 1.2 × 1 × 0.5 = 96.
                        thrust = e.maxThrust * ispFraction * flowModFraction * propellantMet * (e.thrustPercentage / 100d);
                    }
                    else
                    {
                        // Scale by the atmosphere curve relative to its vacuum value.
                        float atmCurveInVacuum = e.atmosphereCurve.Evaluate(0f);
                        // Thrust scales with Isp relative to vacuum. Example: a curve of 320 in
                        // vacuum and 280 at 1 atm gives 0.875, so maxThrust 215 becomes 188.125.
                        float atmCurveFraction = e.atmosphereCurve.Evaluate((float)pressureAtm) / atmCurveInVacuum;
                        if (float.IsNaN(atmCurveFraction) || float.IsInfinity(atmCurveFraction)) atmCurveFraction = 1f;

                        thrust = e.maxThrust * atmCurveFraction * (e.thrustPercentage / 100d);
                    }

                    totalMaxThrust += thrust;
                }
            }

            // A zero ratio is the "no usable thrust" signal: ComputeThrottleForTWR turns it into
            // null, which parks every needle in the red zone.
            if (totalMaxThrust <= 0)
            {
                cachedRawThrottleRatio = 0f;
                return;
            }

            // Current weight = mass * local gravitational acceleration.
            Vector3d gravity = FlightGlobals.getGeeForceAtPosition(v.CoM);
            // totalMass is in tonnes, so mass times m/s² comes out in kilonewtons, the same unit
            // as maxThrust, and the cached ratio is dimensionless. Example: 10 t at 9.81 m/s²
            // gives 98.1; against 196.2 of thrust the ratio is 0.5, a full-throttle TWR of 2.0.
            double weightNewtons = v.totalMass * gravity.magnitude;

            // = 1 / TWR at 100% throttle.
            cachedRawThrottleRatio = (float)(weightNewtons / totalMaxThrust);
        }

        /// <summary>
        /// Computes an engine's flow multiplier from relative air density
        /// (optionally shaped by atmCurve) and Mach number (velCurve),
        /// softly capped at flowMultCap and floored at CLAMP.
        /// </summary>
        private float GetJetFlowMod(ModuleEngines e, float relDensity, float mach)
        {
            float flowMod = e.multFlow;
            if (e.atmChangeFlow)
            {
                flowMod = relDensity;
                if (e.useAtmCurve) flowMod = e.atmCurve.Evaluate(flowMod);
            }
            if (e.useVelCurve) flowMod *= e.velCurve.Evaluate(mach);

            if (flowMod > e.flowMultCap)
            {
                float excess = flowMod - e.flowMultCap;
                // Soft cap: the part above flowMultCap is compressed instead of cut off. Example:
                // cap 2, sharpness 1, flowMod 3 gives excess 1 and a result of 2 + 1 / (1 + 0.5) ≈
                // 2.667.
                flowMod = e.flowMultCap + (excess / (e.flowMultCapSharpness + (excess / e.flowMultCap)));
            }

            // The floor applies only when CLAMP is below 1; otherwise flowMod is left as computed.
            if (flowMod < e.CLAMP && e.CLAMP < 1f) flowMod = e.CLAMP;

            return flowMod;
        }

        /// <summary>
        /// Computes an engine's Isp: the atmosphereCurve evaluated at the given
        /// pressure and multiplied by multIsp, followed by the optional
        /// useAtmCurveIsp and useVelCurveIsp curves.
        /// </summary>
        private float GetJetIsp(ModuleEngines e, float pressureAtm, float relDensity, float mach)
        {
            float jetIsp = e.atmosphereCurve.Evaluate(pressureAtm) * e.multIsp;
            if (e.useAtmCurveIsp) jetIsp *= e.atmCurveIsp.Evaluate(relDensity);
            if (e.useVelCurveIsp) jetIsp *= e.velCurveIsp.Evaluate(mach);
            return jetIsp;
        }

        /// <summary>
        /// Returns the throttle fraction (0-1) at which the vessel reaches
        /// <paramref name="targetTWR"/>, using the cached raw ratio. Returns
        /// null when there is no thrust or the target would need more than
        /// 100% throttle, so the marker belongs in the red zone.
        /// </summary>
        private float? ComputeThrottleForTWR(float targetTWR)
        {
            if (cachedRawThrottleRatio <= 0f) return null;

            float required = cachedRawThrottleRatio * targetTWR;
            // Exactly 1.0 is still reachable. Example: ratio 0.5 gives 0.625 for TWR 1.25 and 1.0
            // for TWR 2.00; anything higher returns null.
            if (required > 1f) return null;

            return Mathf.Clamp01(required);
        }

        /// <summary>
        /// Positions <paramref name="target"/> either at the requested throttle
        /// fraction, or parked in the red zone if the target TWR is unreachable.
        /// </summary>
        private void UpdateMarkerPosition(RectTransform target, float? throttleFraction)
        {
            if (throttleFraction.HasValue)
                PositionMarker(target, throttleFraction.Value);
            else
                PositionMarkerInRedZone(target);
        }

        /// <summary>
        /// Parks the needle past the gauge's max (100%) position, into the
        /// red zone, without touching its visibility.
        /// </summary>
        private void PositionMarkerInRedZone(RectTransform target)
        {
            if (target == null || gauge == null) return;

            // Overshoot is applied toward whichever side of the scale the
            // gauge already ends up on at max throttle.
            float direction = Mathf.Sign(gauge.maxRot - gauge.minRot);
            if (direction == 0f) direction = 1f;

            // Example: minRot 0 and maxRot 90 give direction +1 and a parked angle of 105 degrees.
            float overshootRot = gauge.maxRot + (direction * RedZoneOvershootDegrees);
            target.localRotation = Quaternion.AngleAxis(overshootRot, gauge.rotationAxis);
        }

        /// <summary>
        /// Computes the rotation for a given throttle value (0-1) and applies it
        /// to the given needle rectangle, mirroring what the stock
        /// RotationalGauge does when the actual throttle changes.
        /// </summary>
        private void PositionMarker(RectTransform target, float throttleFraction)
        {
            if (target == null || gauge == null) return;

            float t = throttleFraction;

            // Logarithmic remapping of the value for logarithmic gauges.
            if (gauge.logarithmic != 0f)
            {
                // Log of zero is undefined, so 0 maps straight to 0, and negative logarithms are
                // floored at 0 so the needle never goes below the start of the scale.
                t = (t > 0f) ? Mathf.Max(0f, Mathf.Log(t, gauge.logarithmic)) : 0f;
            }

            // The value is normalised against the gauge's value range, then spread across its
            // rotation range. Example: minValue 0, maxValue 1, minRot 0, maxRot 90 and t 0.5 give
            // 45 degrees.
            float rot = Mathf.Lerp(gauge.minRot, gauge.maxRot, Mathf.InverseLerp(gauge.minValue, gauge.maxValue, t));
            target.localRotation = Quaternion.AngleAxis(rot, gauge.rotationAxis);
        }

        /// <summary>
        /// Creates all needles: the permanent green 1.00 needle plus the
        /// three toggleable ones, all cloned from the stock gauge pointer and
        /// added as siblings so they overlay the gauge with the same pivot and
        /// rotation logic.
        /// </summary>
        private void CreateMarkers()
        {
            // Permanent green 1.00 needle.
            markerRect = CreateColoredMarkerNeedle(Color.green, "TWRMarkerNeedle_1_00", logComponents: true);

            // Toggleable needles, visibility driven by the panel buttons.
            marker125Rect = CreateColoredMarkerNeedle(Color.yellow, "TWRMarkerNeedle_1_25");
            marker150Rect = CreateColoredMarkerNeedle(new Color(1f, 0.55f, 0f), "TWRMarkerNeedle_1_50");
            marker200Rect = CreateColoredMarkerNeedle(Color.red, "TWRMarkerNeedle_2_00");

            // The show flags start false, so the three optional needles begin hidden. Only the
            // 1.00 needle is always active.
            marker125Rect.gameObject.SetActive(show125Marker);
            marker150Rect.gameObject.SetActive(show150Marker);
            marker200Rect.gameObject.SetActive(show200Marker);
        }

        /// <summary>
        /// Clones the stock gauge needle, removes any ThrottleGauge/RotationalGauge
        /// components so it doesn't drive itself or the throttle, shrinks it
        /// slightly and recolours it (or every graphic in its hierarchy).
        /// </summary>
        private RectTransform CreateColoredMarkerNeedle(Color color, string name, bool logComponents = false)
        {
            // Parenting the clone under the pointer's own parent keeps the same pivot and local
            // space, so the localRotation values computed here line up with the stock needle.
            GameObject needleClone = Object.Instantiate(gauge.pointer.gameObject, gauge.pointer.parent);
            needleClone.name = name;

            // The clone copies the live pointer's ThrottleGauge/RotationalGauge
            // components, which would fight our rotation logic (and others).
            if (logComponents && !loggedCloneComponents)
            {
                foreach (Component c in needleClone.GetComponents<Component>())
                    Debug.Log("[TWRThrottleMarker] marker clone has component: " + c.GetType().Name);
                loggedCloneComponents = true;
            }

            ThrottleGauge extraStockGauge = needleClone.GetComponent<ThrottleGauge>();
            if (extraStockGauge != null) Object.Destroy(extraStockGauge);

            RotationalGauge extraRotGauge = needleClone.GetComponent<RotationalGauge>();
            if (extraRotGauge != null) Object.Destroy(extraRotGauge);

            // Also strip any gauge components that live on child objects
            foreach (ThrottleGauge g in needleClone.GetComponentsInChildren<ThrottleGauge>()) { Object.Destroy(g); }

            foreach (RotationalGauge g in needleClone.GetComponentsInChildren<RotationalGauge>()) { Object.Destroy(g); }

            RectTransform needleRect = needleClone.GetComponent<RectTransform>();

            needleRect.localScale = new Vector3(0.9f, 0.9f, 1f);

            // A needle with an Image at its root is tinted there alone; otherwise every Graphic in
            // its hierarchy is tinted.
            Image img = needleClone.GetComponent<Image>();
            if (img != null)
            {
                img.color = color;
            }
            else
            {
                foreach (Graphic g in needleClone.GetComponentsInChildren<Graphic>())
                {
                    g.color = color;
                }
            }

            return needleRect;
        }

        private void OnDestroy()
        {
            // The needles are parented under the stock gauge, not under this object, so they are
            // not destroyed with it and must be removed explicitly.
            if (markerRect != null) Object.Destroy(markerRect.gameObject);
            if (marker125Rect != null) Object.Destroy(marker125Rect.gameObject);
            if (marker150Rect != null) Object.Destroy(marker150Rect.gameObject);
            if (marker200Rect != null) Object.Destroy(marker200Rect.gameObject);
            if (panelRoot != null) Object.Destroy(panelRoot);
            // The addon is created anew for each flight scene, so the handler and button must be
            // released here or a destroyed instance would still be called.
            GameEvents.onGUIApplicationLauncherReady.Remove(OnAppLauncherReady);

            if (appLauncherButton != null)
            {
                ApplicationLauncher.Instance.RemoveModApplication(appLauncherButton);
                appLauncherButton = null;
            }
        }
    }

    /// <summary>
    /// Makes its target RectTransform follow pointer drags.
    /// </summary>
    public class PanelDragHandler : MonoBehaviour, IDragHandler
    {
        public RectTransform targetRect;
        public Canvas canvas;

        public void OnDrag(PointerEventData eventData)
        {
            if (targetRect == null) return;
            float scale = (canvas != null) ? canvas.scaleFactor : 1f;
            if (scale <= 0f) scale = 1f;
            // eventData.delta is in screen pixels, and dividing by scaleFactor converts it to
            // canvas units. Example: at scale 2, a 10-pixel drag moves the panel 5 units. A zero
            // or negative scale is treated as 1.
            targetRect.anchoredPosition += eventData.delta / scale;
        }
    }
}
