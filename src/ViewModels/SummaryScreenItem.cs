/*
 * Pairs summary series data with an alternation value by passing both to the AlternatingItem base.
 */
using Galroza.Services;
using Galroza.UI;

namespace Galroza.ViewModels
{
	public class SummaryScreenItem : AlternatingItem<SummaryScreenSeriesData>
	{
		public SummaryScreenItem(SummaryScreenSeriesData item, int alternation) : base(item, alternation)
		{
			;
		}
	}
}
