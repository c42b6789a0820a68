/*
 * When the chart selection becomes exactly one series, the shared list box is set to match it, by
 * finding that series' position in the global chart surface and converting the position to a slot
 * index.
 */
namespace ZallaRex
{
    using System.Linq;
    using System.Collections.Generic;
    using SciChart.Charting.ChartModifiers;
    using SciChart.Charting.Visuals.RenderableSeries;

    public class SeriesSelectionModifierEx : SeriesSelectionModifier
    {
        protected override void OnSelectedSeriesChanged(IEnumerable<IRenderableSeries> oldSeries, IEnumerable<IRenderableSeries> newSeries)
        {
            if(newSeries != null)
            {
                // The list allows counting the selection; selections of zero or several series
                // leave the list box unchanged.
                var ss = newSeries.ToList();
                if(ss.Count == 1)
                {
                    var series = ss[0];
                    if(series != null)
                    {
                        for(int i=0; i<Global.SciChartSurface.RenderableSeries.Count; i++)
                        {
                            if(Global.SciChartSurface.RenderableSeries[i] == series)
                            {
                                // Signals are numbered from 1, so chart index i is looked up as
                                // signal i+1; for example, the third series (i=2) becomes signal
                                // 3.
                                Global.ListBox.SelectedIndex = Global.GetSlotIndexBySignal(i+1);
                                break;
                            }
                        }
                        return ;
                    }
                }
            }
        }
    }
}
