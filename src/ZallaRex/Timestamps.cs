namespace ZallaRex
{
	/// <summary>
	/// Maps a chart X value to a date and time by taking the nearest item at or below it as the
	/// anchor.
	/// </summary>
	public class Timestamps
	{
		public double xOffset;
		public double xFactor = 1;
		public struct Item
		{
			public double X;
			public Zendatia.Til.Til.Timestamp Start;
		}

		/// <summary>
		/// Must be sorted by X ascending, since GetTimestamp binary-searches it.
		/// </summary>
		public Item[] Items;

		public Zendatia.Til.Til.Timestamp GetTimestamp(double x)
		{
			if (Items.Length == 0)
			{
				return new Zendatia.Til.Til.Timestamp(0);
			}
			int last = Items.Length - 1;
			double x0 = x;
			// Clamping picks the end item as anchor, but the offset below still uses the unclamped
			// x, so values outside the range extrapolate.
			if (x < Items[0].X)
			{
				x0 = Items[0].X;
			} else if (x > Items[last].X)
			{
				x0 = Items[last].X;
			}
			// binary search
			int i = 0, j = Items.Length;
			while (i < j)
			{
				int mid = (i + j) / 2;
				if (Items[mid].X > x0)
				{
					j = mid;
				} else
				{
					i = mid + 1;
				}
			}
			// take lower value
			int idx = i - 1;
			if (idx < 0)
			{
				idx = 0;
			} else if (idx >= Items.Length)
			{
				idx = Items.Length - 1;
			}
			if (!Items[idx].Start.IsAvailable)
			{
				return new Zendatia.Til.Til.Timestamp(0);
			}
			// X is xFactor * seconds + xOffset, so the X difference divided by xFactor gives seconds
			// (the offset cancels), and dividing by 86400 adds them to a day-based Time64.
			return new Zendatia.Til.Til.Timestamp(Items[idx].Start.Time64 + (x - Items[idx].X) / xFactor / (24.0 * 3600.0));
		}

		public string GetTimestampString(double x)
		{
			var ts = GetTimestamp(x);
			return $"{ts.Year:D4}-{ts.Month:D2}-{ts.Day:D2} {ts.Hour:D2}:{ts.Minute:D2}:{ts.Second:D2}";
		}
	}
}
