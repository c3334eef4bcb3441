/*
 * Patches Risk of Rain 2 UI behaviour at runtime with Harmony from a BepInEx plugin. Awake binds
 * two config entries, then installs each patch by pairing a game or mod method with a static
 * callback in Patches that it looks up by name. The callbacks handle three concerns. Tooltips are
 * held back on providers the pointer has left. The centisecond part of another mod's difficulty
 * timer is shown or hidden. Objective labels are scaled by a percentage. Patches keeps the shared
 * state: weak tables keyed by UI objects, a list of live difficulty controllers, and reflection
 * fields it resolves lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace RiskUIFix {
    /// <summary>
    /// Awake runs when BepInEx loads the plugin, and it is the only place where config entries are
    /// bound and patches are installed.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class RiskUIFixPlugin : BaseUnityPlugin {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch from this plugin is registered
        /// under this string.
        /// </summary>
        public const string GUID = "com.RiskUIFix.RiskUIFix";
        public const string NAME = "RiskUIFixes";
        public const string VERSION = "1.0.2";

        /// <summary>
        /// Static so that Patches can log. It is assigned first in Awake, before any patch is
        /// installed, so patch callbacks can use it without a null check.
        /// </summary>
        internal static ManualLogSource Log;

        // Config entries, bound with the plain BepInEx ConfigFile API.
        // Changes to the centiseconds toggle arrive via SettingChanged.
        internal static ConfigEntry<bool> ShowTimerCentiseconds;
        /// <summary>
        /// A percentage of each label's first-seen font size. The AcceptableValueRange limits it to
        /// 0–300: 100 leaves labels unchanged and 0 shrinks them to size zero.
        /// </summary>
        internal static ConfigEntry<float> ObjectiveTextSize;

        /// <summary>
        /// The config entries are bound before patching, so callbacks normally see non-null
        /// entries. The null checks in Patches only guard the case where a callback runs earlier.
        /// </summary>
        void Awake() {
            Log = Logger;
            ShowTimerCentiseconds = Config.Bind("General", "Show Timer Centiseconds", true,
                "Show the centiseconds on the difficulty timer.");
            // Covers controllers that already exist when the value changes. Controllers created
            // later pick up the current value in the Awake postfix.
            ShowTimerCentiseconds.SettingChanged += OnTimerCentisecondsChanged;
            ObjectiveTextSize = Config.Bind("Rescaling", "Objective Text Size", 100f,
                new ConfigDescription("Size of the objective text (top right), in percent of the default.",
                    new AcceptableValueRange<float>(0f, 300f)));

            // All patching shares one try block. An exception stops the remaining patches and the
            // Risk of Options hook, but patches applied before it stay in place.
            try {
                var harmony = new Harmony(GUID);
                Type providerType = typeof(TooltipProvider);

                // Refuse SetTooltip while the provider is marked as suppressed.
                var setTooltip = AccessTools.Method(providerType, "SetTooltip");
                // The prefix returns a bool, so returning false makes Harmony skip the original
                // SetTooltip.
                PatchDirect(harmony, setTooltip, "SetTooltipPrefix", null);

                // Entering the provider clears the suppression.
                var onPointerEnter = FindExplicitInterfaceMethod(providerType, "OnPointerEnter");
                PatchDirect(harmony, onPointerEnter, "PointerEnterPrefix", null);

                // Leaving the provider marks it as suppressed.
                var onPointerExit = FindExplicitInterfaceMethod(providerType, "OnPointerExit");
                // A postfix, so the suppression mark is set after the original exit handling has
                // finished.
                PatchDirect(harmony, onPointerExit, null, "PointerExitPostfix");

                // Selecting the provider also clears the suppression.
                var onSelect = AccessTools.Method(providerType, "OnSelect");
                PatchDirect(harmony, onSelect, "SelectPrefix", null);

                // DifficultyTextController belongs to another mod; resolve it
                // by name. Apply the centisecond setting when a controller
                // awakens and drop it from the registry when it is destroyed.
                var difficultyControllerType = AccessTools.TypeByName("MaterialHud.DifficultyTextController");
                // If the type is absent, only the centisecond toggle is lost. The tooltip and
                // objective patches below are still installed.
                if (difficultyControllerType != null) {
                    var awake = AccessTools.Method(difficultyControllerType, "Awake");
                    PatchDirect(harmony, awake, null, "DifficultyAwakePostfix");
                    var onDestroy = AccessTools.Method(difficultyControllerType, "OnDestroy");
                    // Removing the controller on destroy keeps the live list from growing with
                    // dead instances across scenes.
                    PatchDirect(harmony, onDestroy, null, "DifficultyDestroyPostfix");
                }
                else {
                    Log.LogWarning("MaterialHud.DifficultyTextController not found (centiseconds toggle will not apply).");
                }

                // Rescale the objective labels after each panel update.
                var objectivePanelUpdate = AccessTools.Method(typeof(ObjectivePanelController), "Update");
                // Update runs every frame, so this postfix re-applies the size after the game has
                // refreshed its trackers. A slider change therefore shows on the next frame.
                PatchDirect(harmony, objectivePanelUpdate, null, "ObjectivePanelUpdatePostfix");

                // Deferred to the game's load event. If Risk of Options is absent, the type
                // lookups return null and only a debug line is written.
                RoR2Application.onLoad += Patches.TryRegisterRiskOfOptions;

                Log.LogInfo($"{NAME} {VERSION} loaded.");
            }
            catch (Exception ex) {
                Log.LogError($"Failed to apply patches: {ex}");
            }
        }

        /// <summary>
        /// Called through SettingChanged whenever the bound value changes, whether from an options
        /// menu or from a config reload.
        /// </summary>
        void OnTimerCentisecondsChanged(object sender, EventArgs e) {
            Patches.ApplyTimerCentisecondsToAll();
        }

        // Finds an explicit interface implementation ("ns.IFace.Method") by
        // method name.
        static MethodInfo FindExplicitInterfaceMethod(Type type, string methodName) {
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                if (m.Name.EndsWith("." + methodName, StringComparison.Ordinal)) return m;
            }
            return null;
        }

        /// <summary>
        /// Prefix and postfix names are resolved against static methods of Patches. Renaming a
        /// callback there needs the matching string in Awake changed too; otherwise that side is
        /// left null and nothing is logged.
        /// </summary>
        void PatchDirect(Harmony harmony, MethodInfo target, string prefix, string postfix) {
            // A null target comes from a failed lookup. Returning early keeps one missing method
            // from aborting the other patches.
            if (target == null) {
                Log.LogWarning("Patch target is null (skipped).");
                return;
            }
            HarmonyMethod prefixHM = null, postfixHM = null;
            if (prefix != null) {
                var m = typeof(Patches).GetMethod(prefix, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) prefixHM = new HarmonyMethod(m);
            }
            if (postfix != null) {
                var m = typeof(Patches).GetMethod(postfix, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) postfixHM = new HarmonyMethod(m);
            }
            // Harmony accepts null for either side, so a patch can be prefix-only or postfix-only.
            harmony.Patch(target, prefix: prefixHM, postfix: postfixHM);
        }
    }

    /// <summary>
    /// Harmony callbacks and their shared state. Harmony binds the __instance parameter to the
    /// patched object by its name, so that parameter name must not change.
    /// </summary>
    static class Patches {
        // Providers whose tooltip is suppressed after the pointer left them.
        static readonly ConditionalWeakTable<TooltipProvider, object> _suppressed
            = new ConditionalWeakTable<TooltipProvider, object>();
        /// <summary>
        /// The single value stored for every suppressed provider. Lookups only test whether the key
        /// is present.
        /// </summary>
        static readonly object _marker = new object();

        // Tracks live DifficultyTextController instances (registered in its Awake).
        static readonly List<object> _liveDifficultyControllers = new List<object>();

        // Original font size of each objective label.
        static readonly ConditionalWeakTable<TMP_Text, object> _originalObjectiveFontSizes
            = new ConditionalWeakTable<TMP_Text, object>();

        static FieldInfo _timerCentiRecolorer; // MaterialHud.DifficultyTextController.timerCentiTextRecolorer
        static FieldInfo _recolorerTarget; // MaterialHud.RedToColorRemapperIndividual.target
        /// <summary>
        /// Becomes true only when both fields are found. Until then, every call retries the lookup
        /// and logs its warning again.
        /// </summary>
        static bool _difficultyResolved;

        /// <summary>
        /// Resolves the field that holds the recolorer on the controller type and the target field
        /// on the recolorer type. The result is cached once both are found.
        /// </summary>
        static bool ResolveDifficultyFields() {
            if (_difficultyResolved) return true;
            try {
                var ctrlType = AccessTools.TypeByName("MaterialHud.DifficultyTextController");
                var remapType = AccessTools.TypeByName("MaterialHud.RedToColorRemapperIndividual");
                if (ctrlType == null || remapType == null) {
                    RiskUIFixPlugin.Log.LogWarning("Difficulty widget types not found.");
                    return false;
                }
                _timerCentiRecolorer = AccessTools.Field(ctrlType, "timerCentiTextRecolorer");
                _recolorerTarget = AccessTools.Field(remapType, "target");
                _difficultyResolved = _timerCentiRecolorer != null && _recolorerTarget != null;
                if (!_difficultyResolved) {
                    RiskUIFixPlugin.Log.LogWarning(
                        "Some difficulty widget fields were not found; " +
                        "timerCentiTextRecolorer=" + (_timerCentiRecolorer != null) +
                        " target=" + (_recolorerTarget != null));
                }
            }
            catch (Exception ex) {
                RiskUIFixPlugin.Log.LogError("Difficulty widget reflection resolution failed: " + ex);
                _difficultyResolved = false;
            }
            return _difficultyResolved;
        }

        static FieldInfo _objectiveTrackersField;
        static FieldInfo _trackerLabelField;
        static bool _objectiveResolved;
        /// <summary>
        /// The objective postfix runs every frame, so this flag limits its exception log to the
        /// first failure.
        /// </summary>
        static bool _objectiveFailureLogged;

        /// <summary>
        /// Finds the trackers list on ObjectivePanelController and the label field on its nested
        /// ObjectiveTracker type. Like the difficulty lookup, it is retried on each call until both
        /// fields are found.
        /// </summary>
        static bool ResolveObjectiveFields() {
            if (_objectiveResolved) return true;
            try {
                _objectiveTrackersField = AccessTools.Field(typeof(ObjectivePanelController), "objectiveTrackers");
                // The nested type is looked up including non-public types, and its label field is
                // then read through reflection.
                var trackerType = typeof(ObjectivePanelController).GetNestedType("ObjectiveTracker", BindingFlags.Public | BindingFlags.NonPublic);
                _trackerLabelField = trackerType != null ? AccessTools.Field(trackerType, "label") : null;
                _objectiveResolved = _objectiveTrackersField != null && _trackerLabelField != null;
                if (!_objectiveResolved) {
                    RiskUIFixPlugin.Log.LogWarning(
                        "Objective fields not found: objectiveTrackers=" + (_objectiveTrackersField != null) +
                        " label=" + (_trackerLabelField != null));
                }
            }
            catch (Exception ex) {
                RiskUIFixPlugin.Log.LogError("Objective reflection resolution failed: " + ex);
                _objectiveResolved = false;
            }
            return _objectiveResolved;
        }

        // Scales each objective label relative to its original font size.
        static void ObjectivePanelUpdatePostfix(object __instance) {
            try {
                if (__instance == null) return;
                if (RiskUIFixPlugin.ObjectiveTextSize == null) return;
                if (!ResolveObjectiveFields()) return;

                // A non-generic IList is used so the tracker element type never has to be named at
                // compile time.
                var trackers = _objectiveTrackersField.GetValue(__instance) as System.Collections.IList;
                if (trackers == null) return;
                float percent = RiskUIFixPlugin.ObjectiveTextSize.Value;
                for (int i = 0; i < trackers.Count; i++) {
                    var t = trackers[i];
                    if (t == null) continue;
                    ApplyObjectiveSize(t, percent);
                }
            }
            catch (Exception ex) {
                if (!_objectiveFailureLogged) {
                    _objectiveFailureLogged = true;
                    RiskUIFixPlugin.Log.LogWarning("ObjectivePanelUpdatePostfix failed: " + ex);
                }
            }
        }

        /// <summary>
        /// The first font size seen for a label becomes its permanent baseline. For example, with a
        /// baseline of 20 and 150 percent the label becomes 30. If the percent later drops to 50,
        /// it becomes 10, computed from 20 and not from 30, so repeated frames never compound the
        /// scaling.
        /// </summary>
        static void ApplyObjectiveSize(object tracker, float percent) {
            var label = _trackerLabelField.GetValue(tracker) as TextMeshProUGUI;
            if (label == null) return;
            object boxed;
            float baseline;
            if (!_originalObjectiveFontSizes.TryGetValue(label, out boxed)) {
                baseline = label.fontSize;
                _originalObjectiveFontSizes.Add(label, baseline);
            }
            else {
                baseline = (float)boxed;
            }
            float scaledSize = baseline * percent / 100f;
            // The assignment is skipped when the size is already right, so an unchanged size is
            // not re-set every frame.
            if (label.fontSize != scaledSize) {
                label.fontSize = scaledSize;
            }
        }

        // Applies the centiseconds setting to every live controller.
        internal static void ApplyTimerCentisecondsToAll() {
            // Copies the list first, so a controller added or destroyed during the loop cannot
            // invalidate the enumeration.
            var snapshot = _liveDifficultyControllers.ToArray();
            foreach (var instance in snapshot) ApplyTimerCentiseconds(instance);
        }

        /// <summary>
        /// Follows controller → recolorer → target Behaviour → its GameObject. Any missing link
        /// ends the call silently.
        /// </summary>
        static void ApplyTimerCentiseconds(object instance) {
            if (instance == null) return;
            if (!ResolveDifficultyFields()) return;
            if (RiskUIFixPlugin.ShowTimerCentiseconds == null) return;
            var recolorer = _timerCentiRecolorer.GetValue(instance);
            if (recolorer == null) return;
            var centiText = _recolorerTarget.GetValue(recolorer) as Behaviour;
            if (centiText == null) return;
            bool show = RiskUIFixPlugin.ShowTimerCentiseconds.Value;
            // Only the object's own active flag is changed. An inactive parent still hides the
            // text even when show is true.
            if (centiText.gameObject.activeSelf != show) {
                centiText.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// The two registrations are independent. Each catches its own exceptions, so a failed
        /// checkbox does not prevent the slider.
        /// </summary>
        internal static void TryRegisterRiskOfOptions() {
            RegisterRiskOfOptionsCheckbox();
            RegisterRiskOfOptionsSlider();
        }

        /// <summary>
        /// Scans the public methods of the manager type for AddOption overloads that accept this
        /// option's type. A three-argument form with two strings is preferred, because it files the
        /// option under the named section; otherwise the one-argument form is used. If several
        /// overloads fit, the last one scanned wins.
        /// </summary>
        static void InvokeAddOption(Type managerType, object option, string what) {
            MethodInfo add = null;
            MethodInfo addSection = null;
            foreach (var m in managerType.GetMethods()) {
                if (m.Name != "AddOption") continue;
                var pp = m.GetParameters();
                if (pp.Length == 1 && pp[0].ParameterType.IsAssignableFrom(option.GetType())) add = m;
                if (pp.Length == 3 && pp[0].ParameterType.IsAssignableFrom(option.GetType()) &&
                    pp[1].ParameterType == typeof(string) && pp[2].ParameterType == typeof(string)) addSection = m;
            }
            if (addSection != null) {
                // Invoked with a null target, so a suitable AddOption is expected to be static.
                addSection.Invoke(null, new object[] { option, "exampleauthor.riskui", "Risk UI" });
                RiskUIFixPlugin.Log.LogInfo(what + " registered with Risk of Options (Risk UI section).");
            }
            else if (add != null) {
                add.Invoke(null, new object[] { option });
                RiskUIFixPlugin.Log.LogInfo(what + " registered with Risk of Options (own section).");
            }
            else RiskUIFixPlugin.Log.LogWarning("No suitable Risk of Options AddOption method found for " + what + ".");
        }

        /// <summary>
        /// Looks for a one-parameter constructor, first typed exactly as ConfigEntry&lt;bool&gt;
        /// and then as ConfigEntryBase. It is called with the same entry that Awake bound.
        /// </summary>
        static void RegisterRiskOfOptionsCheckbox() {
            try {
                var checkboxType = AccessTools.TypeByName("RiskOfOptions.Options.CheckBoxOption");
                var managerType = AccessTools.TypeByName("RiskOfOptions.ModSettingsManager");
                if (checkboxType == null || managerType == null) {
                    RiskUIFixPlugin.Log.LogDebug("Risk of Options not installed; the toggle is available in RiskUIFixes.cfg only.");
                    return;
                }
                // Prefer a ConfigEntry<bool> constructor; fall back to ConfigEntryBase.
                ConstructorInfo ctor = null;
                foreach (var c in checkboxType.GetConstructors()) {
                    var pp = c.GetParameters();
                    if (pp.Length == 1 && pp[0].ParameterType == typeof(ConfigEntry<bool>)) { ctor = c; break; }
                }
                if (ctor == null) {
                    foreach (var c in checkboxType.GetConstructors()) {
                        var pp = c.GetParameters();
                        if (pp.Length == 1 && pp[0].ParameterType == typeof(ConfigEntryBase)) { ctor = c; break; }
                    }
                }
                if (ctor == null) {
                    RiskUIFixPlugin.Log.LogWarning("Risk of Options CheckBoxOption constructor not found (checked ConfigEntry<T> and ConfigEntryBase).");
                    return;
                }
                object option = ctor.Invoke(new object[] { RiskUIFixPlugin.ShowTimerCentiseconds });
                InvokeAddOption(managerType, option, "Centiseconds toggle");
            }
            catch (Exception ex) {
                RiskUIFixPlugin.Log.LogWarning("Risk of Options toggle registration failed: " + ex);
            }
        }

        static void RegisterRiskOfOptionsSlider() {
            try {
                var sliderType = AccessTools.TypeByName("RiskOfOptions.Options.SliderOption");
                var sliderConfigType = AccessTools.TypeByName("RiskOfOptions.OptionConfigs.SliderConfig");
                var managerType = AccessTools.TypeByName("RiskOfOptions.ModSettingsManager");
                // A missing SliderConfig type does not stop registration. Only the two-argument
                // constructor search is skipped, and the one-argument fallback is tried instead.
                if (sliderType == null || managerType == null) {
                    RiskUIFixPlugin.Log.LogDebug("Risk of Options not installed; the slider is available in RiskUIFixes.cfg only.");
                    return;
                }
                // Find (entry, sliderConfig) constructor or fall back to (entry).
                ConstructorInfo ctor = null;
                if (sliderConfigType != null) {
                    foreach (var c in sliderType.GetConstructors()) {
                        var pp = c.GetParameters();
                        if (pp.Length == 2 && pp[0].ParameterType == typeof(ConfigEntry<float>)
                            && pp[1].ParameterType == sliderConfigType) { ctor = c; break; }
                    }
                }
                object option;
                if (ctor != null) {
                    // Activator needs a parameterless constructor. The max is set to 300 to match
                    // the range bound in Awake; the other config fields keep their defaults.
                    var sliderConfig = Activator.CreateInstance(sliderConfigType);
                    var maxField = sliderConfigType.GetField("max");
                    if (maxField != null) maxField.SetValue(sliderConfig, 300f);
                    option = ctor.Invoke(new object[] { RiskUIFixPlugin.ObjectiveTextSize, sliderConfig });
                }
                else {
                    foreach (var c in sliderType.GetConstructors()) {
                        var pp = c.GetParameters();
                        if (pp.Length == 1 && pp[0].ParameterType == typeof(ConfigEntry<float>)) { ctor = c; break; }
                    }
                    if (ctor == null) {
                        RiskUIFixPlugin.Log.LogWarning("Risk of Options SliderOption constructor not found.");
                        return;
                    }
                    option = ctor.Invoke(new object[] { RiskUIFixPlugin.ObjectiveTextSize });
                }
                InvokeAddOption(managerType, option, "Objective size slider");
            }
            catch (Exception ex) {
                RiskUIFixPlugin.Log.LogWarning("Risk of Options slider registration failed: " + ex);
            }
        }

        /// <summary>
        /// Returns false, which skips SetTooltip, while the provider is in the suppressed table.
        /// </summary>
        static bool SetTooltipPrefix(TooltipProvider __instance) {
            return !_suppressed.TryGetValue(__instance, out _);
        }

        /// <summary>
        /// Clears the mark before the original handler runs, so the tooltip it sets is allowed.
        /// </summary>
        static void PointerEnterPrefix(TooltipProvider __instance) {
            _suppressed.Remove(__instance);
        }

        /// <summary>
        /// Selecting a provider clears the mark the same way, before the original OnSelect runs.
        /// </summary>
        static void SelectPrefix(TooltipProvider __instance) {
            _suppressed.Remove(__instance);
        }

        static void PointerExitPostfix(TooltipProvider __instance) {
            // After the pointer leaves, suppress further tooltips until it
            // enters or selects the provider again.
            _suppressed.Remove(__instance);
            // The entry is removed first because ConditionalWeakTable.Add throws when the key is
            // already present, for example after two exits with no enter between them.
            _suppressed.Add(__instance, _marker);
        }

        /// <summary>
        /// The Contains check keeps a repeated Awake from adding the same controller twice. The
        /// setting is applied at once so a new timer starts in the right state.
        /// </summary>
        static void DifficultyAwakePostfix(object __instance) {
            try {
                if (__instance == null) return;
                if (!_liveDifficultyControllers.Contains(__instance))
                    _liveDifficultyControllers.Add(__instance);
                ApplyTimerCentiseconds(__instance);
            }
            catch (Exception ex) {
                RiskUIFixPlugin.Log.LogWarning("DifficultyAwakePostfix failed: " + ex);
            }
        }

        /// <summary>
        /// Removing an instance that is not in the list does nothing, so destroying an unregistered
        /// controller is harmless.
        /// </summary>
        static void DifficultyDestroyPostfix(object __instance) {
            try {
                if (__instance == null) return;
                _liveDifficultyControllers.Remove(__instance);
            }
            catch (Exception ex) {
                RiskUIFixPlugin.Log.LogWarning("DifficultyDestroyPostfix failed: " + ex);
            }
        }
    }
}
