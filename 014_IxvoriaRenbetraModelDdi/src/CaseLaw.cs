/*
 * Holds a case law's multilingual name and description plus a date, and registers all three for
 * change tracking unless tracking is disabled.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi;

public class CaseLaw : NotificationObject
{
	private Date _caseLawDate;

	public MultilingualString Name { get; } = [];
	public MultilingualString Description { get; } = [];

	public Date CaseLawDate
	{
		get { return _caseLawDate; }
		set
		{
			if (Equals(_caseLawDate, value))
				return;

			_caseLawDate = value;
			RaisePropertyChanged(nameof(this.CaseLawDate));
			// WatchProperties only registered the date held at that time, so a newly assigned date
			// is registered here to be watched as well.
			WatchProperty(this.CaseLawDate, nameof(this.CaseLawDate));
		}
	}

	protected override void WatchProperties()
	{
		if (DisableChangeTracking)
			return;

		WatchProperty(this.Name, nameof(this.Name));
		WatchProperty(this.Description, nameof(this.Description));
		WatchProperty(this.CaseLawDate, nameof(this.CaseLawDate));
		base.WatchProperties();
	}
}
