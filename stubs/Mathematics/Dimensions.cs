// Stand-in for the mathematics library's units of measure (Solribex.Mathematics.Model.Dimensions).
namespace Solribex.Mathematics.Model.Dimensions.Length
{
    public readonly record struct Metre(double Value)
    {
        public Kilometre ToKilometre() => new(Value / 1000);
    }

    public readonly record struct Kilometre(double Value)
    {
        public static Kilometre Zero { get; } = new(0);
        public static Kilometre operator +(Kilometre a, Kilometre b) => new(a.Value + b.Value);
    }
}

namespace Solribex.Mathematics.Model.Dimensions.Area
{
    public readonly record struct Hectare(double Value)
    {
        public static Hectare Zero { get; } = new(0);
    }
}

namespace Solribex.Mathematics.Model.Dimensions.Mass
{
    public readonly record struct Kilogram(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Ratio
{
    public readonly record struct Percentage(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Speed
{
    public readonly record struct KilometrePerHour(float Value)
    {
        public static KilometrePerHour Zero { get; } = new(0f);
        public static bool operator <(KilometrePerHour a, KilometrePerHour b) => a.Value < b.Value;
        public static bool operator >(KilometrePerHour a, KilometrePerHour b) => a.Value > b.Value;
    }

    public readonly record struct MetrePerSecond(float Value);

    public static class Conversion
    {
        public static MetrePerSecond ToMetrePerSecond(this KilometrePerHour velocidade) => new(velocidade.Value / 3.6f);
    }
}

namespace Solribex.Mathematics.Model.Dimensions.Time
{
    public readonly record struct Second(double Value)
    {
        public static Second Zero { get; } = new(0);
        public static Second operator +(Second a, Second b) => new(a.Value + b.Value);
        public static bool operator <=(Second a, Second b) => a.Value <= b.Value;
        public static bool operator >=(Second a, Second b) => a.Value >= b.Value;
        public Millisecond ToMillisecond() => new(Value * 1000);
    }

    public readonly record struct Minute(double Value);

    public readonly record struct Millisecond(double Value);
}
