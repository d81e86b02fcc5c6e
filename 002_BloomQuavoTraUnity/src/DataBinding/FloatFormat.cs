/*
 * Formats a bound float into text with the Excel-style number format in formatString, using the
 * invariant culture, and sends the string to its target.
 */
using System.Globalization;
using Bloom.QuavoTra.Common.Format;
using ExcelNumberFormat;
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class FloatFormat : DataBindingTarget<string>, IBindingTarget<float>
    {
        [SerializeField]
        private string formatString;
        private NumberFormat formatter;

        public void UpdateValue(float value)
        {
            // The parser is built on first use and then cached. If the format is invalid, every
            // update does nothing.
            if (formatter == null)
            {
                formatter = new NumberFormat(formatString);
            }
            if (!formatter.IsValid)
            {
                return;
            }

            UpdateTargetValue(formatter.Format(value, CultureInfo.InvariantCulture, false));
        }
    }
}
