/*
 * Describes a numbered level with a multilingual name and description and a relationship type. The
 * level exposes a display label that prefers the name and falls back to the number.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi;

public class Level : NotificationObject
{
	private MultilingualString name = [];
	private MultilingualString description = [];
	private int _levelNumber = 0;
	private RelationshipType _relationshipType;

	public MultilingualString Name
	{
		get { return name; }
	}

	public MultilingualString Description
	{
		get { return description; }
	}

	public int LevelNumber
	{
		get { return _levelNumber; }
		set
		{
			if (_levelNumber == value)
				return;

			_levelNumber = value;
			// DisplayLabel is computed from LevelNumber, so it is announced as changed too.
			// Otherwise bound views would keep showing the old number.
			RaisePropertyChanged("DisplayLabel");
			RaisePropertyChanged(nameof(LevelNumber));
		}
	}

	public RelationshipType RelationshipType
	{
		get { return _relationshipType; }
		set
		{
			if (_relationshipType == value)
				return;

			_relationshipType = value;
			RaisePropertyChanged(nameof(RelationshipType));
		}
	}
	public string DisplayLabel
	{
		get
		{
			// For example, a level numbered 2 with no name value displays "2".
			if (Name.HasValue)
				return Name.Best;
			else
				return LevelNumber.ToString();
		}
	}

	protected override void WatchProperties()
	{
		if (DisableChangeTracking)
			return;

		WatchProperty(this.Name, nameof(this.Name));
		WatchProperty(this.Description, nameof(this.Description));
		base.WatchProperties();
	}
}
