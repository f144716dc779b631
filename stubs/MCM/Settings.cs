// Stand-in for the Mod Configuration Menu (MCM): the setting attributes and the global settings that the mod reads.
// The real MCM builds its in-game menu from the attributes and writes into the one settings object that Instance hands on.
using System;

namespace MCM.Abstractions.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingPropertyGroupAttribute : Attribute
    {
        public SettingPropertyGroupAttribute(string groupName) => GroupName = groupName;
        public string GroupName { get; }
        public int GroupOrder { get; set; }
    }
}

namespace MCM.Abstractions.Attributes.v2
{
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class SettingPropertyAttribute : Attribute
    {
        protected SettingPropertyAttribute(string displayName) => DisplayName = displayName;
        public string DisplayName { get; }
        public bool RequireRestart { get; set; }
        public string HintText { get; set; }
        public int Order { get; set; }
    }

    public sealed class SettingPropertyBoolAttribute : SettingPropertyAttribute
    {
        public SettingPropertyBoolAttribute(string displayName) : base(displayName) { }
    }

    public sealed class SettingPropertyFloatingIntegerAttribute : SettingPropertyAttribute
    {
        public SettingPropertyFloatingIntegerAttribute(string displayName, float minValue, float maxValue) : base(displayName) => (MinValue, MaxValue) = (minValue, maxValue);
        public float MinValue { get; }
        public float MaxValue { get; }
    }

    public sealed class SettingPropertyIntegerAttribute : SettingPropertyAttribute
    {
        public SettingPropertyIntegerAttribute(string displayName, int minValue, int maxValue) : base(displayName) => (MinValue, MaxValue) = (minValue, maxValue);
        public int MinValue { get; }
        public int MaxValue { get; }
    }
}

namespace MCM.Abstractions.Base.Global
{
    public abstract class GlobalSettings<T> where T : GlobalSettings<T>, new()
    {
        private static T instance;

        /// <summary>The settings are made once; the menu and the mod share this object.</summary>
        public static T Instance => instance ?? (instance = new T());

        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public abstract string FolderName { get; }
        public abstract string FormatType { get; }
    }

    public abstract class AttributeGlobalSettings<T> : GlobalSettings<T> where T : GlobalSettings<T>, new() { }
}
