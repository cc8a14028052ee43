// Stand-in for KSP's tweakable fields and actions (Assembly-CSharp): [KSPField] and its UI
// controls, BaseField / BaseFieldList read off a module's fields, action parameters, and the
// localizer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool guiActive;
    public string guiName;
    public string guiFormat;
}

[Flags]
public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public abstract class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
    public bool controlEnabled = true;
    /// <summary>Called with the field and its previous value after a change from the UI.</summary>
    public Action<BaseField, object> onFieldChanged;
}

public class UI_FloatRange : UI_Control
{
    public float minValue;
    public float maxValue = 1f;
    public float stepIncrement; // 0 = no step
}

public class UI_Toggle : UI_Control
{
    public string enabledText = string.Empty;
    public string disabledText = string.Empty;
    public string displayEnabledText { get { return KSP.Localization.Localizer.Format(enabledText); } }
    public string displayDisabledText { get { return KSP.Localization.Localizer.Format(disabledText); } }
}

/// <summary>One [KSPField] of a module, with its flight UI control.</summary>
public class BaseField
{
    public readonly string name;
    public readonly FieldInfo FieldInfo;
    public bool guiActive;
    public string guiName;
    public string guiFormat;
    public UI_Control uiControlFlight;

    public BaseField(KSPField attribute, FieldInfo field)
    {
        name = field.Name;
        FieldInfo = field;
        guiActive = attribute.guiActive;
        guiName = attribute.guiName;
        guiFormat = attribute.guiFormat;
        uiControlFlight = (UI_Control)field.GetCustomAttribute(typeof(UI_Control), true);
    }

    public object GetValue(object host) { return FieldInfo.GetValue(host); }

    /// <summary>The value must be of the field's own type, as reflection wants it.</summary>
    public bool SetValue(object newValue, object host)
    {
        FieldInfo.SetValue(host, newValue);
        return true;
    }

    /// <summary>Stand-in only: cfg text as a value of <paramref name="type"/>, invariant culture.</summary>
    public static object ParseValue(string s, Type type)
    {
        CultureInfo ic = CultureInfo.InvariantCulture;
        s = s.Trim();
        if (type == typeof(string)) return s;
        if (type == typeof(bool)) return bool.Parse(s);
        if (type == typeof(int)) return int.Parse(s, ic);
        if (type == typeof(uint)) return uint.Parse(s, ic);
        if (type == typeof(float)) return float.Parse(s, ic);
        if (type == typeof(double)) return double.Parse(s, ic);
        if (type.IsEnum) return Enum.Parse(type, s, true);
        if (type == typeof(float[]))
            return Array.ConvertAll(s.Split(','), p => float.Parse(p.Trim(), ic));
        if (type == typeof(Vector3) || type == typeof(Vector3d))
        {
            double[] p = Array.ConvertAll(s.Split(','), x => double.Parse(x.Trim(), ic));
            if (type == typeof(Vector3)) return new Vector3((float)p[0], (float)p[1], (float)p[2]);
            return new Vector3d(p[0], p[1], p[2]);
        }
        throw new FormatException("Cannot read a " + type.Name + " from '" + s + "'");
    }
}

public class BaseFieldList
{
    private readonly List<BaseField> fields = new List<BaseField>();
    private readonly object host;

    public BaseFieldList(object host)
    {
        this.host = host;
        foreach (FieldInfo f in host.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            KSPField a = (KSPField)f.GetCustomAttribute(typeof(KSPField), true);
            if (a != null) fields.Add(new BaseField(a, f));
        }
    }

    public int Count { get { return fields.Count; } }
    public BaseField this[int index] { get { return fields[index]; } }
    public BaseField this[string name] { get { return fields.Find(f => f.name == name); } }

    /// <summary>Stand-in only: sets each field that the node has a value for, as KSP does on load.</summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in fields)
        {
            string s = node.GetValue(f.name);
            if (s != null) f.SetValue(BaseField.ParseValue(s, f.FieldInfo.FieldType), host);
        }
    }
}

public enum KSPActionGroup { None = 0 }
public enum KSPActionType { Activate, Deactivate }

public class KSPActionParam
{
    public readonly KSPActionGroup group;
    public readonly KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

namespace KSP.Localization
{
    /// <summary>The game's texts are not localised here: a text is returned as it is.</summary>
    public static class Localizer
    {
        public static string Format(string template) { return template; }
    }
}
