// The start: plays the host's part, as BepInEx inside Risk of Rain 2 would, on a small HUD, and prints
// what a player would see. The plug-in's settings are in BepInEx/config/RiskUIFixes.cfg under the
// current folder. Name a mod (MaterialHud, RiskOfOptions) on the command line to run without it.
using System.Reflection;
using MaterialHud;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskUIFix;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

// BepInEx loads the mods in its plug-ins folder, then adds each plug-in to a GameObject; the game loads.
var mods = new[] { "MaterialHud", "RiskOfOptions" }.Where(mod => !args.Contains(mod)).ToList();
// The mods load before the plug-in is added, as the host loads them. A mod named on the command
// line is left out.
foreach (var mod in mods) Assembly.Load(mod);
new GameObject("BepInEx_Manager").AddComponent<RiskUIFixPlugin>();
// onLoad comes after AddComponent, as the host raises it only once the game has loaded.
RoR2Application.onLoad?.Invoke();

var item = new GameObject("Item icon").AddComponent<TooltipProvider>();
var pointer = new PointerEventData();
((IPointerEnterHandler)item).OnPointerEnter(pointer);
Tooltip("Hover the item icon");
((IPointerExitHandler)item).OnPointerExit(pointer);
Tooltip("Move the pointer away");
// After the pointer has left, this refresh should leave the tooltip hidden; selecting opens it
// again.
item.SetTooltip();
Tooltip("The game refreshes the tooltip");
item.OnSelect(pointer);
Tooltip("Select the item icon");

var panel = new GameObject("Objective panel");
var trackers = panel.AddComponent<ObjectivePanelController>().objectiveTrackers;
foreach (var (text, size) in new[] { ("Find the teleporter", 20f), ("Defeat the boss", 30f) }) {
    var label = new GameObject(text).AddComponent<TextMeshProUGUI>();
    label.fontSize = size;
    trackers.Add(new ObjectivePanelController.ObjectiveTracker { label = label });
}
Objectives();
// This is null without MaterialHud, so Timer prints nothing.
var centiseconds = mods.Contains("MaterialHud") ? TimerCentiseconds() : null;
Timer();
if (mods.Contains("RiskOfOptions")) UseRiskOfOptions();

void Tooltip(string what) => Console.WriteLine($"{what}: tooltip {(item.tooltipOpen ? "shown" : "hidden")}");

void Objectives() {
    // Several frames show that sizes don't compound: each label scales from its own first size.
    for (int frame = 0; frame < 3; frame++) panel.SendMessage("Update");
    Console.WriteLine("Objectives: " + string.Join(", ", trackers.Select(t => $"{t.label.gameObject.name} (size {t.label.fontSize})")));
}

void Timer() {
    // The ".47" shows only while the centiseconds object is active.
    if (centiseconds != null) Console.WriteLine("Difficulty timer: 05:12" + (centiseconds.activeSelf ? ".47" : ""));
}

static GameObject TimerCentiseconds() => new GameObject("HUD").AddComponent<DifficultyTextController>().timerCentiTextRecolorer.target.gameObject;

// The player opens the mod options, changes both settings, looks at the HUD, then puts them back.
void UseRiskOfOptions() {
    var options = ModSettingsManager.Options.Where(o => o.ModName == "Risk UI").ToList();
    var before = options.Select(o => o.Entry.BoxedValue).ToList();
    foreach (var o in options) Console.WriteLine($"Risk of Options, Risk UI: {o.GetType().Name} {o.Entry.Key} = {o.Entry.BoxedValue}");
    var checkbox = options.OfType<CheckBoxOption>().Single();
    checkbox.SetValue(!(bool)checkbox.Entry.BoxedValue);
    Console.WriteLine($"Click the checkbox: {checkbox.Entry.Key} = {checkbox.Entry.BoxedValue}");
    Timer();
    // The slider is a percentage, so 200 doubles each label's first size (20 to 40, 30 to 60).
    options.OfType<SliderOption>().Single().SetValue(200f);
    Console.WriteLine("Move the slider to 200");
    Objectives();
    // before was read in the same order as options, so index i restores the matching setting.
    for (int i = 0; i < options.Count; i++) options[i].SetValue(before[i]);
    Console.WriteLine("Put both settings back as they were");
}
