/*
 * Holds a condition's source code in several languages plus a formatted multilingual description,
 * and raises change notifications for them. Lookups by language go through
 * GetSourceCodeForLanguage, which creates an empty entry for a missing language. Reading
 * CurrentSourceCode can therefore add to SourceCodeExpressions.
 */
using System;
using Newtonsoft.Json;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
	public class Condition : NotificationObject
	{		
		private SourceCodeCollection SourceCodeExpressionsField = new SourceCodeCollection();


		public SourceCodeCollection SourceCodeExpressions {
			get
			{
				return this.SourceCodeExpressionsField;
			}
			// Raises both SourceCodeExpressions and CurrentSourceCode, since the current-language
			// value is derived from the collection.
			internal set
			{
				if (object.Equals(this.SourceCodeExpressionsField, value)) {
					return;
				}
				this.SourceCodeExpressionsField = value;
				RaisePropertyChanged("CurrentSourceCode");
				RaisePropertyChanged("SourceCodeExpressions");
			}
		}
		/// <summary>
		///Condition source code, in the current language.
		/// </summary>
		[DoNotPropagate]
		public SourceCode CurrentSourceCode {
			get
			{
				return this.GetSourceCodeForLanguage(SourceCode.CurrentLanguage);
			}
		}
		/// <summary>
		///Returns the source code for the specified language.
		/// </summary>
		public SourceCode GetSourceCodeForLanguage(string language)
		{
			SourceCode sourceCode = this.SourceCodeExpressions.GetSourceCodeForLanguage(language);
			if (sourceCode != null)
			{
				return sourceCode;
			}
			// A missing language is added with empty code and that new object is returned, so a
			// later lookup for the same language finds it instead of adding another.
			sourceCode = new SourceCode(language, string.Empty);
			this.SourceCodeExpressions.Add(sourceCode);
			return sourceCode;
		}

		/// <summary>
		///Assigns the specified value to the source code for the specified language.
		/// </summary>
		public void SetSourceCodeForLanguage(string language, string value)
		{
			this.SourceCodeExpressions.SetSourceCodeForLanguage(language, value);
			this.OnPropertyChanged("Condition");
		}

		private MultilingualString DescriptionField = new MultilingualString
		{
			SupportsFormatting = true
		};
		public virtual MultilingualString Description {
			get
			{
				return this.DescriptionField;
			}
		}
		public Condition()
		{
		}
		/// <summary>
		/// Passes only the language and code on to SetSourceCodeForLanguage.
		/// </summary>
		public Condition(SourceCode sourceCode)
		{
			this.SetSourceCodeForLanguage(sourceCode.Language, sourceCode.Code);
		}
		public override string ToString()
		{
			// Returns the first entry's code regardless of the current language, or an empty
			// string when there are none.
			if (this.SourceCodeExpressions.Count == 0)
			{
				return string.Empty;
			}
			return this.SourceCodeExpressions[0].Code;
		}

		protected override void WatchProperties()
		{
			if (DisableChangeTracking)
			{
				return;
			}

			// Source code entries are propagated as child changes, while the description is
			// watched as a property.
			this.PropagateChildChanges(this.SourceCodeExpressions, "SourceCodeExpressions");
			this.WatchProperty(this.Description, "Description");
			base.WatchProperties();
		}
	}
}
