// Stand-in for the BoneLib helper library (BoneLib, BoneLib.BoneMenu): the player's rig as the
// host built it, the level events the host raises, and the BoneMenu pages and elements.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static PhysicsRig PhysicsRig { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static Transform Head { get; set; }
        public static ControllerRig ControllerRig { get; set; }

        public static bool HandsExist => LeftHand != null && RightHand != null;
    }

    public struct LevelInfo
    {
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;

        public static void RaiseLevelLoaded(LevelInfo info) { OnLevelLoaded?.Invoke(info); }
        public static void RaiseLevelUnloaded() { OnLevelUnloaded?.Invoke(); }

        /// <summary>Drops every subscriber, for a fresh game.</summary>
        public static void Reset()
        {
            OnLevelLoaded = null;
            OnLevelUnloaded = null;
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; }
        public Color ElementColor { get; }

        /// <summary>What a menu line shows after the name.</summary>
        public virtual string DisplayValue => "";
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color) { LinkedPage = page; }

        public Page LinkedPage { get; }
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color) { this.callback = callback; }

        public void Invoke() { callback?.Invoke(); }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public bool Value { get; private set; }
        public override string DisplayValue => Value ? "ON" : "OFF";

        public void Toggle()
        {
            Value = !Value;
            callback?.Invoke(Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly float increment, minValue, maxValue;
        private readonly Action<float> callback;

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color)
        {
            Value = value;
            this.increment = increment;
            minValue = min;
            maxValue = max;
            this.callback = callback;
        }

        public float Value { get; private set; }
        public override string DisplayValue => Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Steps up (+1) or down (-1) by the increment, within [min, max], and calls back.</summary>
        public void Step(int direction)
        {
            Value = Mathf.Clamp(Value + increment * Math.Sign(direction), minValue, maxValue);
            callback?.Invoke(Value);
        }
    }

    public class Page
    {
        /// <summary>The game's root page; null until the game's menu is ready.</summary>
        public static Page Root { get; set; }

        public Page(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }
        public Color Color { get; }
        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// The maxElements argument is ignored here, so a page keeps any number of elements on one
        /// screen. BoneLib's BoneMenu uses it to split a page's elements over several screens.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            Page page = new Page(name, color);
            if (createLink) Elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue,
            float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }
}
