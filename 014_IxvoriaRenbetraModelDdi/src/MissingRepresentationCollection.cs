using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
/// <summary>
	/// A collection of objects used for missing values. Only numeric, text, or code domains are valid.
	/// </summary>
	public class MissingRepresentationCollection : ObservableCollection<ResponseDomain>
	{
		#region Protected Methods

		/// <summary>
		/// Insert an item into the collection
		/// </summary>
		/// <param name="index"></param>
		/// <param name="item"></param>
		protected override void InsertItem(int index, ResponseDomain item)
		{
			// The same check guards SetItem, so indexer replacement cannot get round the
			// restriction. A null item fails the check and throws.
			if (!(item is TextDomain || item is CodeDomain || item is NumericDomain))
				throw new InvalidOperationException("Missing value representations must be text, code, or numeric.");

			base.InsertItem(index, item);
		}

		/// <summary>
		/// Set an item
		/// </summary>
		/// <param name="index"></param>
		/// <param name="item"></param>
		protected override void SetItem(int index, ResponseDomain item)
		{
			if (!(item is TextDomain || item is CodeDomain || item is NumericDomain))
				throw new InvalidOperationException("Missing value representations must be text, code, or numeric.");

			base.SetItem(index, item);
		}

		#endregion
	}
}
