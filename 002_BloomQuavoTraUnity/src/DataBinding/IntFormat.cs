/*
 * Formats a bound int or float with the Excel-style number format in formatString and sends the
 * text to its target. Both public overloads box the value into one shared private method.
 */
using System.Globalization;
using Bloom.QuavoTra.Common.Format;
using ExcelNumberFormat;
using UnityEngine;

namespace Bloom.QuavoTra.Unity.DataBinding
{
    [DefaultExecutionOrder(20)]
    public class IntFormat : DataBindingTarget<string>, IBindingTarget<int>, IBindingTarget<float>
    {
        [SerializeField]
        private string formatString;
        private NumberFormat formatter;

        /// <summary>
        /// The formatter is created from formatString on the first call only, so later edits to the
        /// field are not picked up. If the format is invalid, nothing is sent.
        /// </summary>
        private void UpdateValue(object value)
        {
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

        public void UpdateValue(float value)
        {
            UpdateValue((object)value);
        }

        public void UpdateValue(int value)
        {
            UpdateValue((object)value);
        }
    }
}
