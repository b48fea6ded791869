// Stand-in for the plug-in loader's library (BepInEx): a key whose value is clamped into [min, max].
using System;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass here; BepInEx throws unless minValue is strictly lower, and on
            // null bounds.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }
}
