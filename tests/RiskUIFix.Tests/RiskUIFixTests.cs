using System.Reflection;
using BepInEx;
using MaterialHud;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace RiskUIFix.Tests {
    // Harmony's patches are process-wide, so the plug-in is loaded once, as the host loads it: the other
    // mods first, then AddComponent, then onLoad. The tests share its settings and so run one at a time.
    public class RiskUIFixTests {
        static readonly string ConfigFile;
        static readonly string ConfigAfterLoad;

        static RiskUIFixTests() {
            // Must be set before the plug-in is added, since the base plug-in constructor builds
            // its config path from it.
            Paths.ConfigPath = Directory.CreateTempSubdirectory("RiskUIFix").FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, "RiskUIFixes.cfg");
            File.WriteAllText(ConfigFile, "[Rescaling]\nObjective Text Size = 500\n");
            Assembly.Load("MaterialHud");
            Assembly.Load("RiskOfOptions");
            new GameObject("BepInEx").AddComponent<RiskUIFixPlugin>();
            // Read before onLoad, so the assertions see what binding the settings during
            // construction wrote.
            ConfigAfterLoad = File.ReadAllText(ConfigFile);
            RoR2Application.onLoad();
        }

        [Fact]
        public void LoadWritesDefaultsAndHoldsAFileValueToItsRange() {
            Assert.Contains("[General]", ConfigAfterLoad);
            Assert.Contains("Show Timer Centiseconds = True", ConfigAfterLoad);
            Assert.Contains("[Rescaling]", ConfigAfterLoad);
            // The seeded 500 comes back as 300, because binding holds a file value to its range
            // and saves at once.
            Assert.Contains("Objective Text Size = 300", ConfigAfterLoad);
        }

        [Fact]
        public void TooltipIsRefusedAfterThePointerLeavesUntilEnterOrSelect() {
            var provider = new GameObject("icon").AddComponent<TooltipProvider>();
            var other = new GameObject("other").AddComponent<TooltipProvider>();
            var pointer = new PointerEventData();

            ((IPointerEnterHandler)provider).OnPointerEnter(pointer);
            Assert.True(provider.tooltipOpen);
            ((IPointerExitHandler)provider).OnPointerExit(pointer);
            Assert.False(provider.tooltipOpen);
            // SetTooltip stands in for the game's refresh; after the pointer has left, it must not
            // reopen this tooltip, while another provider's refresh still opens its own.
            provider.SetTooltip();
            Assert.False(provider.tooltipOpen);
            other.SetTooltip();
            Assert.True(other.tooltipOpen);

            // Selecting, like entering, lifts the refusal, so a later exit and enter behave
            // normally again.
            provider.OnSelect(pointer);
            Assert.True(provider.tooltipOpen);
            ((IPointerExitHandler)provider).OnPointerExit(pointer);
            ((IPointerEnterHandler)provider).OnPointerEnter(pointer);
            Assert.True(provider.tooltipOpen);
        }

        [Fact]
        public void CentisecondsFollowTheSettingOnEveryLiveController() {
            // Set before the controllers exist, so both start with their centiseconds hidden.
            RiskUIFixPlugin.ShowTimerCentiseconds.Value = false;
            var live = new GameObject("HUD").AddComponent<DifficultyTextController>();
            var destroyed = new GameObject("old HUD").AddComponent<DifficultyTextController>();
            UnityEngine.Object.Destroy(destroyed);
            Assert.False(Centiseconds(live).activeSelf);

            RiskUIFixPlugin.ShowTimerCentiseconds.Value = true;
            Assert.True(Centiseconds(live).activeSelf);
            // A setting change reaches only controllers that were not destroyed.
            Assert.False(Centiseconds(destroyed).activeSelf);
            RiskUIFixPlugin.ShowTimerCentiseconds.Value = false;
            Assert.False(Centiseconds(live).activeSelf);
        }

        static GameObject Centiseconds(DifficultyTextController controller) {
            return controller.timerCentiTextRecolorer.target.gameObject;
        }

        [Fact]
        public void ObjectiveLabelsScaleFromTheirOwnOriginalSize() {
            RiskUIFixPlugin.ObjectiveTextSize.Value = 150;
            var panel = new GameObject("objectives");
            var trackers = panel.AddComponent<ObjectivePanelController>().objectiveTrackers;
            // This tracker has no label and comes first; Update must pass over it.
            trackers.Add(new ObjectivePanelController.ObjectiveTracker());
            var first = Label(trackers, 20);
            var second = Label(trackers, 30);

            panel.SendMessage("Update");
            // Two updates still give 20×1.5 = 30 and 30×1.5 = 45, not 45 and 67.5, so each label
            // is scaled from its first size rather than its current one.
            panel.SendMessage("Update");
            Assert.Equal(new[] { 30f, 45f }, new[] { first.fontSize, second.fontSize });

            RiskUIFixPlugin.ObjectiveTextSize.Value = 100;
            var later = Label(trackers, 10);
            // At 100 the first two return to 20 and 30, and the label added later keeps its 10.
            panel.SendMessage("Update");
            Assert.Equal(new[] { 20f, 30f, 10f }, new[] { first.fontSize, second.fontSize, later.fontSize });
            RiskUIFixPlugin.ObjectiveTextSize.Value = 50;
            panel.SendMessage("Update");
            // At 50 that label goes from its own 10 to 5.
            Assert.Equal(5f, later.fontSize);
        }

        static TextMeshProUGUI Label(List<ObjectivePanelController.ObjectiveTracker> trackers, float size) {
            var label = new GameObject("label").AddComponent<TextMeshProUGUI>();
            label.fontSize = size;
            trackers.Add(new ObjectivePanelController.ObjectiveTracker { label = label });
            return label;
        }

        [Fact]
        public void RiskOfOptionsMenuSetsTheSettings() {
            // The options are expected under this explicit guid and name, not under the config
            // file's name.
            var options = ModSettingsManager.Options.Where(o => o.ModGuid == "exampleauthor.riskui" && o.ModName == "Risk UI").ToList();
            var checkbox = Assert.IsType<CheckBoxOption>(Assert.Single(options, o => o.Entry == RiskUIFixPlugin.ShowTimerCentiseconds));
            var slider = Assert.IsType<SliderOption>(Assert.Single(options, o => o.Entry == RiskUIFixPlugin.ObjectiveTextSize));

            slider.SetValue(250f);
            Assert.Equal(250f, RiskUIFixPlugin.ObjectiveTextSize.Value);
            // Set to true first because the entry setter skips saving when the value does not
            // change, so the false below is a real change that rewrites the file.
            RiskUIFixPlugin.ShowTimerCentiseconds.Value = true;
            checkbox.SetValue(false);
            Assert.False(RiskUIFixPlugin.ShowTimerCentiseconds.Value);
            Assert.Contains("Show Timer Centiseconds = False", File.ReadAllText(ConfigFile));
        }
    }
}
