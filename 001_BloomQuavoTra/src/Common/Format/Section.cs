/*
 * Models a format section as a kind plus an optional condition. Condition.Evaluate applies the
 * stored operator text to a value, with the value on the left and the stored bound on the right.
 */
namespace Bloom.QuavoTra.Common.Format
{
#pragma warning disable 1591
    internal enum SectionType
    {
        General,
        Number,
        Fraction,
        Exponential,
        Date,
        Duration,
        Text,
    }

    internal class Section
    {
        public SectionType Type { get; set; }
        public Condition Condition { get; set; }
    }

    /// <summary>
    /// A bracketed comparison such as [&gt;=100] that picks a section.
    /// </summary>
    internal class Condition
    {
        public string Operator { get; set; }
        public double Value { get; set; }

        public bool Evaluate(double lhs)
        {
            // Example: with Operator ">=" and Value 100, Evaluate(150) tests 150 >= 100 and gives
            // true.
            switch (Operator)
            {
                case "<": return lhs < Value;
                case "<=": return lhs <= Value;
                case ">": return lhs > Value;
                case ">=": return lhs >= Value;
                case "<>": return lhs != Value;
                case "=": return lhs == Value;
            }
            // An operator outside these six, null included, never matches. A NaN argument passes
            // only "<>", because every other comparison with NaN is false.
            return false;
        }
    }
#pragma warning restore 1591
}
