/*
 * Picks which section of a multi-section number format applies to a value, and converts floating
 * values to strings at fixed precision. GetSection routes by runtime type. Strings go to the
 * fourth section, DateTime goes to the first Date-typed section, and TimeSpan and the numeric
 * types go through GetNumericSection by their double value. Any other type gets null. Color only
 * carries a string value.
 */
namespace Bloom.QuavoTra.Common.Format
{
#pragma warning disable 1591
    internal class Color
    {
        public string Value { get; set; }
    }
    internal static class CompatibleConvert
    {
        public static string ToString(object value, System.IFormatProvider provider)
        {
            if (value is double)
            {
                double doubleValue = (double)value;
                // G15 for double and G7 for float give a fixed significant-digit count. Every
                // other type goes through Convert.ToString with the same provider.
                return doubleValue.ToString("G15", provider);
            }
            if (value is float)
            {
                float floatValue = (float)value;
                return floatValue.ToString("G7", provider);
            }
            return System.Convert.ToString(value, provider);
        }
    }
    internal static class Evaluator
    {
        public static Section GetSection(System.Collections.Generic.List<Section> sections, object value)
        {
            if (value is string)
            {
                // A string only ever uses the fourth section, so a format with fewer than four
                // sections gives null.
                if (sections.Count >= 4)
                {
                    return sections[3];
                }
                return null;
            }
            if (value is System.DateTime)
            {
                return GetFirstSection(sections, SectionType.Date);
            }
            if (value is System.TimeSpan)
            {
                System.TimeSpan timeSpan = (System.TimeSpan)value;
                // A TimeSpan is chosen by its total days, so 36 hours is ranked as 1.5.
                return GetNumericSection(sections, timeSpan.TotalDays);
            }
            if (value is double)
            {
                double doubleValue = (double)value;
                return GetNumericSection(sections, doubleValue);
            }
            if (value is int)
            {
                int intValue = (int)value;
                return GetNumericSection(sections, intValue);
            }
            if (value is short)
            {
                short shortValue = (short)value;
                return GetNumericSection(sections, shortValue);
            }
            if (value is float)
            {
                float floatValue = (float)value;
                return GetNumericSection(sections, floatValue);
            }
            return null;
        }
        /// <summary>
        /// Returns the first section whose Type matches, or null if none does.
        /// </summary>
        public static Section GetFirstSection(System.Collections.Generic.List<Section> sections, SectionType type)
        {
            foreach (Section section in sections)
            {
                if (section.Type == type)
                {
                    return section;
                }
            }
            return null;
        }
        private static Section GetNumericSection(System.Collections.Generic.List<Section> sections, double value)
        {
            if (sections.Count < 1)
            {
                return null;
            }
            // With no condition, the first section takes everything when it is the only section,
            // takes zero or more when there are two, and takes only positives when there are three
            // or more.
            Section section = sections[0];
            if (section.Condition != null)
            {
                if (section.Condition.Evaluate(value))
                {
                    return section;
                }
            }
            else if (sections.Count == 1 || (sections.Count == 2 && value >= 0.0 || (sections.Count >= 2 && value > 0.0)))
            {
                return section;
            }
            if (sections.Count < 2)
            {
                return null;
            }
            Section section2 = sections[1];
            // A failed condition on the first section falls through to here. If there are exactly
            // two sections, the second takes what remains even when it has no condition of its
            // own.
            if (section2.Condition != null)
            {
                if (section2.Condition.Evaluate(value))
                {
                    return section2;
                }
            }
            else if (value < 0.0 || (sections.Count == 2 && section.Condition != null))
            {
                return section2;
            }
            if (sections.Count < 3)
            {
                return null;
            }
            // Trace with three unconditioned sections: 0 is not positive and not negative, so it
            // lands here. -5 is taken by the second section.
            return sections[2];
        }
    }
#pragma warning restore 1591
}
