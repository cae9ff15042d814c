// Stand-in for the options-menu mod (assembly RiskOfOptions): option controls built from config
// entries and slider configs, recorded under the mod's GUID and name where the host can read them.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public sealed class RegisteredOption
    {
        public string ModGuid;
        public string ModName;
        public BaseOption Option;
    }

    public static class ModSettingsManager
    {
        public static readonly List<RegisteredOption> Options = new List<RegisteredOption>();

        /// <summary>
        /// The stub only records the option in Options, while RiskOfOptions also adds a control for
        /// it to the game's settings menu.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName) => Options.Add(new RegisteredOption { ModGuid = modGuid, ModName = modName, Option = option });
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig { }

    public sealed class SliderConfig : BaseOptionConfig
    {
        public float min = 0f;
        public float max = 100f;
        public string formatString = "{0:0.##}";
    }

    public sealed class IntSliderConfig : BaseOptionConfig
    {
        public int min = 0;
        public int max = 100;
        public int increment = 1;
        public string formatString = "{0}";
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { ConfigEntry = entry; Config = config; }
        public ConfigEntryBase ConfigEntry { get; }
        public BaseOptionConfig Config { get; }
    }

    public sealed class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : base(entry, null) { }
    }

    public sealed class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase entry) : base(entry, null) { }
    }

    public sealed class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry, config) { }
    }

    public sealed class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> entry, SliderConfig config) : base(entry, config) { }
    }

    public sealed class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> entry) : base(entry, null) { }
    }
}
