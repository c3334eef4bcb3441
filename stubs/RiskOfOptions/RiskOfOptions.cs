// Stand-in of Risk of Options, the in-game mod options menu: it keeps the options that mods add, each
// with its section, and sets their config entries as the menu's widgets would.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions {
    public static class ModSettingsManager {
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        // Without a section the option goes under its own mod, named after the mod's config file.
        public static void AddOption(BaseOption option) {
            // Risk of Options takes the GUID and name from the calling plug-in's attribute; this
            // stub uses the config file's name.
            var mod = Path.GetFileNameWithoutExtension(option.Entry.ConfigFile.ConfigFilePath);
            AddOption(option, mod, mod);
        }

        public static void AddOption(BaseOption option, string modGuid, string modName) {
            option.ModGuid = modGuid;
            option.ModName = modName;
            Options.Add(option);
        }
    }
}

namespace RiskOfOptions.OptionConfigs {
    public class SliderConfig {
        public float min = 0f;
        public float max = 100f;
    }
}

namespace RiskOfOptions.Options {
    public abstract class BaseOption {
        protected BaseOption(ConfigEntryBase entry) { Entry = entry; }

        public ConfigEntryBase Entry { get; }
        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }

        // What the player's use of the widget does.
        public virtual void SetValue(object value) { Entry.BoxedValue = value; }
    }

    public class CheckBoxOption : BaseOption {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }

    public class SliderOption : BaseOption {
        readonly SliderConfig config;

        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry) { this.config = config; }

        public override void SetValue(object value) { base.SetValue(Math.Min(Math.Max((float)value, config.min), config.max)); }
    }
}
