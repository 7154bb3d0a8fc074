// Stand-in for BoneLib's BoneMenu, the game's in-game mod menu: pages holding buttons, toggles
// and sliders in order, which the host finds by name and presses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element
{
    protected Element(string name)
    {
        ElementName = name;
    }

    public string ElementName { get; }
    public string Tooltip { get; private set; }

    public void SetTooltip(string tooltip)
    {
        Tooltip = tooltip;
    }
}

public sealed class Page : Element
{
    private Page(string name)
        : base(name)
    {
    }

    public static Page Root { get; } = new("Root");

    public List<Element> Elements { get; } = new();

    /// <summary>
    /// The color argument is ignored here, unlike BoneLib, which shows the page in that color;
    /// CreateFunction, CreateBool and CreateFloat drop theirs the same way.
    /// </summary>
    public Page CreatePage(string name, Color color)
    {
        return Add(new Page(name));
    }

    public FunctionElement CreateFunction(string name, Color color, Action callback)
    {
        return Add(new FunctionElement(name, callback));
    }

    public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
    {
        return Add(new BoolElement(name, startValue, callback));
    }

    public FloatElement CreateFloat(
        string name,
        Color color,
        float startValue,
        float increment,
        float min,
        float max,
        Action<float> callback)
    {
        return Add(new FloatElement(name, startValue, increment, min, max, callback));
    }

    private T Add<T>(T element) where T : Element
    {
        Elements.Add(element);
        return element;
    }
}

public sealed class FunctionElement : Element
{
    private readonly Action _callback;

    internal FunctionElement(string name, Action callback)
        : base(name)
    {
        _callback = callback;
    }

    public void Press()
    {
        _callback();
    }
}

public sealed class BoolElement : Element
{
    private readonly Action<bool> _callback;

    internal BoolElement(string name, bool startValue, Action<bool> callback)
        : base(name)
    {
        Value = startValue;
        _callback = callback;
    }

    public bool Value { get; private set; }

    public void Press()
    {
        Value = !Value;
        _callback(Value);
    }
}

public sealed class FloatElement : Element
{
    private readonly float _increment;
    private readonly float _min;
    private readonly float _max;
    private readonly Action<float> _callback;

    internal FloatElement(string name, float startValue, float increment, float min, float max, Action<float> callback)
        : base(name)
    {
        Value = startValue;
        _increment = increment;
        _min = min;
        _max = max;
        _callback = callback;
    }

    public float Value { get; private set; }

    public void Press(bool increase)
    {
        Value = Math.Clamp(Value + (increase ? _increment : -_increment), _min, _max);
        _callback(Value);
    }
}
