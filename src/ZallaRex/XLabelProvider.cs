/*
 * Formats X-axis labels for a SciChart numeric axis by appending a date-time to the number when
 * the shared Global.Timestamps maps that value to an available timestamp; cursor labels show only
 * the number.
 */
using SciChart.Charting.Visuals.Axes.LabelProviders;
using System;

namespace ZallaRex
{
	public class XLabelProvider : NumericLabelProvider
	{
		public override string FormatLabel(IComparable dataValue)
		{
			string tsstr = "";
			if (Global.Timestamps != null)
			{
				var ts = Global.Timestamps.GetTimestamp((double)dataValue);
				if (ts.IsAvailable)
				{
					tsstr = $"{ts.Year:D4}-{ts.Month:D2}-{ts.Day:D2} {ts.Hour:D2}:{ts.Minute:D2}:{ts.Second:D2}";
				}
			}
			// tsstr stays empty when no timestamp table is set or the mapped timestamp is
			// unavailable, so the label falls back to the bare number.
			if (!string.IsNullOrEmpty(tsstr))
			{
				return dataValue.ToString() + " (" + tsstr + ")";
			}
			return dataValue.ToString();
		}

		public override string FormatCursorLabel(IComparable dataValue)
		{
			return dataValue.ToString();
		}
	}
}
