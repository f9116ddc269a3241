using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Ixvoria.Renbetra.Model.Utility;
using Serilog;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
	public partial class DDIWorkflowDeserializer : DDIWorkflowBase
	{
		/// <summary>
		/// Created lazily on first read with double-checked locking, so concurrent first readers
		/// share one cache. The setter rejects null so the getter's lazy path is never needed to
		/// recover from a cleared cache.
		/// </summary>
		public Ixvoria.Renbetra.Model.Utility.ItemCache ItemCache
		{
			get
			{
				if (null == this.itemCache)
				{
					lock (itemCacheLock)
					{
						if (null == this.itemCache)
						{
							this.itemCache = new ItemCache();
							// The barrier keeps the new cache fully constructed before other
							// threads see the field as non-null through the unlocked first check.
							System.Threading.Thread.MemoryBarrier();
						}
					}
				}
				return this.itemCache;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				this.itemCache = value;
			}
		}

		private void PopulateCodeSchemes(System.Xml.XmlNode parent, System.Collections.ObjectModel.Collection<Ddi.CodeList> schemes)
		{
			foreach (XmlNode node in this.GetNodes(parent, "CodeScheme", this.NamespaceLogical))
			{
				Ddi.CodeList scheme = this.GetCodeScheme(node);
				schemes.Add(scheme);
			}

			// Process References
			foreach (XmlNode node in this.GetNodes(parent, "CodeSchemeReference", this.NamespaceRenbetra))
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = this.GetReferenceType(node);
				Ddi.CodeList scheme = this.GetCodeScheme(triple);
				schemes.Add(scheme);
			}
		}

		/// <summary>
		/// Returns the one shared Category for this identifier, creating an unpopulated placeholder
		/// when unseen. Code references can therefore point at a category before its own XML
		/// element is read, and the later read fills the same object.
		/// </summary>
		private Category GetCategory(IdentifierTriple triple)
		{
			Category category = null;
			if (this.ItemCache.TryGetItem<Category>(triple, out category))
			{
				return category;
			}
			else
			{
				// IsPopulated false marks the object as a stub; GetCategory(XmlNode) relies on
				// this flag to decide whether the XML still has to be read into it.
				category = new Category { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = category;
			}

			return category;
		}

		public Category GetCategory(XmlNode node)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple cscheme = this.GetVersionInfo(node);
			Category category = this.GetCategory(cscheme);

			// A category already filled from its own element is returned as is, so a second
			// element with the same identifier is ignored rather than merged.
			if (category.IsPopulated)
			{
				return category;
			}

			this.PopulateCategory(node, category);
			return category;
		}

		/// <summary>
		/// IsPopulated is set last, so a failure while reading the name, label or description
		/// leaves the category marked as a stub.
		/// </summary>
		public void PopulateCategory(XmlNode node, Category category)
		{
			this.AddVersionInfo(category, node);

			//// missing
			XmlAttribute a = node.Attributes["missing"];
			if (a != null)
			{
				// XmlConvert accepts only the XML boolean forms ("true", "false", "1", "0") and
				// throws on anything else.
				category.IsMissing = System.Xml.XmlConvert.ToBoolean(a.InnerText);
			}

			this.PopulateMultilingualString(node, "CategoryName", category.ItemName, false);
			this.PopulateMultilingualString(node, "Label", category.Label, false);
			this.PopulateMultilingualString(node, "Description", category.Description, false);

			category.IsPopulated = true;
		}

		private void PopulateQuestionSchemes(System.Xml.XmlNode parent, System.Collections.ObjectModel.Collection<QuestionScheme> schemes)
		{
			foreach (XmlNode node in this.GetNodes(parent, "QuestionScheme", this.NamespaceDataCollection))
			{
				QuestionScheme scheme = this.GetQuestionScheme(node);
				schemes.Add(scheme);
			}

			// Process References
			foreach (XmlNode node in this.GetNodes(parent, "QuestionSchemeReference", this.NamespaceRenbetra))
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = this.GetReferenceType(node);
				QuestionScheme scheme = this.GetQuestionScheme(triple);
				schemes.Add(scheme);
			}
		}

		/// <summary>
		/// Same lookup-or-placeholder rule as for categories: one QuestionScheme object per
		/// identifier, registered in the cache before its questions are read.
		/// </summary>
		private QuestionScheme GetQuestionScheme(IdentifierTriple triple)
		{
			QuestionScheme scheme = null;
			if (this.ItemCache.TryGetItem<QuestionScheme>(triple, out scheme))
			{
				return scheme;
			}
			else
			{
				scheme = new QuestionScheme { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = scheme;
			}

			return scheme;
		}

		private QuestionScheme GetQuestionScheme(XmlNode node)
		{
			return this.GetQuestionScheme(node, this.notes);
		}

		/// <summary>
		/// A scheme that is already populated is returned without re-reading questions, so its
		/// Questions collection is not filled twice.
		/// </summary>
		public QuestionScheme GetQuestionScheme(XmlNode node, Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple cscheme = this.GetVersionInfo(node);
			QuestionScheme scheme = this.GetQuestionScheme(cscheme);

			if (scheme.IsPopulated)
			{
				return scheme;
			}

			this.PopulateQuestionScheme(node, scheme, itemNotes);
			return scheme;
		}

		/// <summary>
		/// Inline QuestionItem children are read before QuestionReference entries, so the Questions
		/// collection keeps that order. Referenced questions may still be unpopulated stubs when
		/// added.
		/// </summary>
		public void PopulateQuestionScheme(XmlNode node, QuestionScheme scheme, System.Collections.ObjectModel.Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			this.AddVersionInfo(scheme, node);

			this.PopulateMultilingualString(node, "QuestionSchemeName", scheme.ItemName, false);
			this.PopulateMultilingualString(node, "Description", scheme.Description, false);
			this.PopulateMultilingualString(node, "Label", scheme.Label, false);

			foreach (XmlNode questionNode in this.GetNodes(node, "QuestionItem", this.NamespaceDataCollection))
			{
				Question q = this.GetQuestion(questionNode, itemNotes);
				scheme.Questions.Add(q);
			}

			// Referenced subitems
			foreach (XmlNode questionNode in this.GetNodes(node, "QuestionReference", this.NamespaceRenbetra))
			{
				IdentifierTriple questionTriple = this.GetReferenceType(questionNode);
				Question q = this.GetQuestion(questionTriple);
				scheme.Questions.Add(q);
			}

			scheme.IsPopulated = true;
		}

		/// <summary>
		/// Placeholder lookup for questions; QuestionReference and SubQuestions entries resolve to
		/// the same object as the full QuestionItem element.
		/// </summary>
		private Question GetQuestion(IdentifierTriple triple)
		{
			Question result = null;
			if (this.ItemCache.TryGetItem<Question>(triple, out result))
			{
				return result;
			}
			else
			{
				result = new Question { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = result;
			}

			return result;
		}

		private Question GetQuestion(XmlNode node)
		{
			return this.GetQuestion(node, this.notes);
		}

		public Question GetQuestion(XmlNode node, Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple question = this.GetVersionInfo(node);
			Question q = this.GetQuestion(question);

			if (q.IsPopulated)
			{
				return q;
			}

			this.PopulateQuestion(node, q, itemNotes);
			return q;
		}

		/// <summary>
		/// Custom fields and version info come first. Response domains must be added before the
		/// note loop, because the MultipleChoiceType and SelectUpTo notes look up code domains
		/// already attached to the question.
		/// </summary>
		public void PopulateQuestion(XmlNode node, Question q, System.Collections.ObjectModel.Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			this.AddVersionInfo(q, node);
			this.AddCustomFields(q, itemNotes);

			this.PopulateMultilingualString(node, "QuestionItemName", q.ItemName, false);
			this.PopulateMultilingualString(node, "Label", q.Label, false);
			// QuestionText passes true for the last argument, unlike the other strings here.
			this.PopulateMultilingualString(node, "QuestionText", q.QuestionText, true);
			this.PopulateMultilingualString(node, "QuestionIntent", q.QuestionIntent, false);

			//// Remaining
			if (node["CodeDomain", this.NamespaceDataCollection] != null)
			{
				q.ResponseDomains.Add(this.GetCodeDomain(node["CodeDomain", this.NamespaceDataCollection]));
			}
			else if (node["DateTimeDomain", this.NamespaceDataCollection] != null)
			{
				q.ResponseDomains.Add(this.GetDateTimeDomain(node["DateTimeDomain", this.NamespaceDataCollection]));
			}
			else if (node["NumericDomain", this.NamespaceDataCollection] != null)
			{
				q.ResponseDomains.Add(this.GetNumericDomain(node["NumericDomain", this.NamespaceDataCollection]));
			}
			else if (node["TextDomain", this.NamespaceDataCollection] != null)
			{
				TextDomain td = this.GetTextDomain(node["TextDomain", this.NamespaceDataCollection]);
				// A text domain whose regular expression is exactly "DeleteMe" is dropped and
				// never added to the question.
				if ("DeleteMe" != td.Regex)
				{
					q.ResponseDomains.Add(td);
				}
			}
			else
			{
				System.Xml.XmlNode smrd = node["StructuredMixedResponseDomain", this.NamespaceDataCollection];
				if (smrd != null)
				{
					// Child names are matched with Contains, so a prefixed name such as
					// "d:TextDomain" also matches. The checks run in order, and the first matching
					// one wins.
					foreach (System.Xml.XmlNode b in smrd.ChildNodes)
					{
						if (b.Name.Contains("CodeDomain"))
						{
							q.ResponseDomains.Add(this.GetCodeDomain(b));
						}
						else if (b.Name.Contains("DateTimeDomain"))
						{
							q.ResponseDomains.Add(this.GetDateTimeDomain(b));
						}
						else if (b.Name.Contains("NumericDomain"))
						{
							q.ResponseDomains.Add(this.GetNumericDomain(b));
						}
						else if (b.Name.Contains("TextDomain"))
						{
							TextDomain td = this.GetTextDomain(b);
							if ("DeleteMe" != td.Regex)
							{
								q.ResponseDomains.Add(td);
							}
						}
						else if (b.Name.Contains("ResponseText"))
						{
							q.ResponseDomains.Add(this.GetResponseText(b));
						}
					}
				}
			}

			//// Concept Reference
			foreach (System.Xml.XmlNode conceptReferenceNode in this.GetNodes(node, "ConceptReference"))
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple conceptReferenceTriple = this.GetReferenceType(conceptReferenceNode);
				q.Concepts.Add(this.GetConcept(conceptReferenceTriple));
			}

			this.PopulateOtherMaterial(node, q.ExternalAids, this.NamespaceDataCollection, "ExternalAid");

			// Notes are scanned for this question's identifier only; notes with no ObjectId are
			// skipped before any Equals call.
			foreach (Ixvoria.Renbetra.Model.Utility.Note note in itemNotes)
			{
				if (note.ObjectId == null)
				{
					continue;
				}

				if (note.ObjectId.Equals(q.CompositeId) && note.Predicate == "renbetra:QuestionEstimatedTime")
				{
					//// QuestionEstimatedTime
					try
					{
						double seconds;
						// The value is a count of seconds, for example "90" becomes 1 minute 30
						// seconds. TryParse uses the current culture, and an unparseable value
						// leaves EstimatedTime unchanged.
						if (double.TryParse(note.Value, out seconds))
						{
							q.EstimatedTime = TimeSpan.FromSeconds(seconds);
						}
					}
					catch
					{
						Ixvoria.Renbetra.Model.Utility.Logger.Instance.Log.Warn("Could not parse estimated time note");
					}
				}

				//// Format "{Text}:{Language}:{Audiences}:{Label}" for text
				//// Text = the text of the instruction
				//// Language = if a culture has not been set
				//// Audiences = multiple, shown space seperated, (delimted in other cases using a |), gender=male:role=coder
				//// Label = if the instruction has a label this will be set here.
				if (note.ObjectId.Equals(q.CompositeId) && note.Predicate == "extension:QuestionInstruction")
				{
					// The instruction string follows the Text:Language:Audiences:Label layout
					// described above.
					q.InterviewerInstructions.FromString31Serialization(note.Value);
				}
				else if (note.ObjectId.Equals(q.CompositeId) && "renbetra:QuestionInstructionReference" == note.Predicate)
				{
					IdentifierTriple iDatabase = this.ParseIrdi(note.Value);
					InterviewerInstruction ii = this.GetInterviewerInstruction(iDatabase);
					q.OtherInterviewerInstruction = ii;
				}
				else if (note.ObjectId.Equals(q.CompositeId) && "renbetra:MultipleResponseDomainHandling" == note.Predicate)
				{
					try
					{
						// An unknown enum name leaves MultipleResponseDomainType unchanged,
						// because the empty catch swallows the conversion error.
						q.MultipleResponseDomainType = note.Value.ToEnum<Ddi.MultipleResponseDomainType>();
					}
					catch
					{
					}
				}
				else if (note.ObjectId.Equals(q.CompositeId) && "renbetra:MultipleChoiceType" == note.Predicate)
				{
					// Value is "{code list identifier}:{type}". Anything without exactly one colon
					// is ignored, for example "abc:Checkbox" applies Checkbox to every code domain
					// whose code list identifier text is "abc".
					string[] splitNoteValue = note.Value.Split(new char[] { ':' });
					if (splitNoteValue.Length == 2)
					{
						// code lis
						string cl = splitNoteValue[0];
						// type
						string mct = splitNoteValue[1];

						try
						{
							Ddi.MultipleChoiceType mctVal = mct.ToEnum<Ddi.MultipleChoiceType>();

							foreach (ResponseDomain rd in q.ResponseDomains)
							{
								Ddi.CodeDomain cd = rd as Ddi.CodeDomain;
								if (cd != null && cd.Codes != null)
								{
									if (cd.Codes.Identifier.ToString() == cl)
									{
										cd.MultipleChoiceType = mctVal;
									}
								}
							}
						}
						catch
						{
						}
					}
				}
				else if (note.ObjectId.Equals(q.CompositeId) && "renbetra:SelectUpTo" == note.Predicate)
				{
					// Value is "{code list identifier}:{count}", for example "abc:3" sets
					// SelectUpTo to 3 on code domains using list "abc". A non-integer count is
					// swallowed by the empty catch and changes nothing.
					string[] splitNoteValue = note.Value.Split(new char[] { ':' });
					if (splitNoteValue.Length == 2)
					{
						// code lis
						string cl = splitNoteValue[0];
						// type
						string su = splitNoteValue[1];

						try
						{
							int suVal = int.Parse(su);

							foreach (ResponseDomain rd in q.ResponseDomains)
							{
								Ddi.CodeDomain cd = rd as Ddi.CodeDomain;
								if (cd != null && cd.Codes != null)
								{
									if (cd.Codes.Identifier.ToString() == cl)
									{
										cd.SelectUpTo = suVal;
									}
								}
							}
						}
						catch
						{
						}
					}
				}
			}

			q.IsPopulated = true;
		}

		/// <summary>
		/// Placeholder lookup for question blocks, keyed and cached the same way as single
		/// questions.
		/// </summary>
		private QuestionBlock GetMultipleQuestion(IdentifierTriple triple)
		{
			QuestionBlock qb = null;
			if (this.ItemCache.TryGetItem<QuestionBlock>(triple, out qb))
			{
				return qb;
			}
			else
			{
				qb = new QuestionBlock { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = qb;
			}

			return qb;
		}

		private QuestionBlock GetMultipleQuestion(XmlNode node)
		{
			return this.GetMultipleQuestion(node, this.notes);
		}

		public QuestionBlock GetMultipleQuestion(XmlNode node, Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple question = this.GetVersionInfo(node);
			QuestionBlock q = this.GetMultipleQuestion(question);

			if (q.IsPopulated)
			{
				return q;
			}

			this.PopulateMultipleQuestion(node, q, itemNotes);
			return q;
		}

		/// <summary>
		/// The QuestionText element fills the block's Description. Each SubQuestions node is read
		/// with the deserializer's own notes, not itemNotes.
		/// </summary>
		public void PopulateMultipleQuestion(XmlNode node, QuestionBlock q, System.Collections.ObjectModel.Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			this.AddVersionInfo(q, node);
			this.AddCustomFields(q, itemNotes);

			this.PopulateMultilingualString(node, "QuestionItemName", q.ItemName, false);
			this.PopulateMultilingualString(node, "Label", q.Label, false);
			this.PopulateMultilingualString(node, "QuestionText", q.Description, true);
			this.PopulateMultilingualString(node, "QuestionIntent", q.QuestionIntent, false);

			foreach (System.Xml.XmlNode questionNode in this.GetNodes(node, "SubQuestions"))
			{
				Question qi = this.GetQuestion(questionNode);
				QuestionBlockMember member = new QuestionBlockMember();
				member.Question = qi;
				q.Items.Add(member);
			}

			q.IsPopulated = true;
		}

		/// <summary>
		/// Placeholder lookup for code lists, so code domains can point at a list before or after
		/// it is read.
		/// </summary>
		private CodeList GetCodeScheme(IdentifierTriple triple)
		{
			CodeList result = null;
			if (this.ItemCache.TryGetItem<CodeList>(triple, out result))
			{
				return result;
			}
			else
			{
				result = new CodeList { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = result;
			}

			return result;
		}

		public CodeList GetCodeScheme(XmlNode node)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple cscheme = this.GetVersionInfo(node);
			CodeList scheme = this.GetCodeScheme(cscheme);

			if (scheme.IsPopulated)
			{
				return scheme;
			}

			this.PopulateCodeScheme(node, scheme);
			return scheme;
		}

		/// <summary>
		/// Nested codes are read recursively by GetLogicalCode. The category scheme reference, when
		/// present, resolves through the cache like other references.
		/// </summary>
		public void PopulateCodeScheme(XmlNode node, CodeList scheme)
		{
			this.AddVersionInfo(scheme, node);

			this.PopulateMultilingualString(node, "CodeSchemeName", scheme.ItemName, false);
			this.PopulateMultilingualString(node, "Description", scheme.Description, false);
			this.PopulateMultilingualString(node, "Label", scheme.Label, false);

			XmlNode csr = node["CategorySchemeReference", this.NamespaceLogical];

			if (null != csr)
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = this.GetReferenceType(csr);
				scheme.CategoryScheme = this.GetCategoryScheme(triple);
			}

			//// Logical Subitems
			foreach (XmlNode codeNode in this.GetNodes(node, "Code"))
			{
				Code c = this.GetLogicalCode(codeNode, scheme);
				scheme.Codes.Add(c);
			}

			scheme.IsPopulated = true;
		}

		/// <summary>
		/// Codes are not cached by identifier. Each call makes a new Code with a freshly generated
		/// identifier and the list's agency, so reading the same XML twice yields distinct codes.
		/// </summary>
		private Code GetLogicalCode(XmlNode node, CodeList codeList)
		{
			Code result = new Code();
			// Throws a NullReferenceException when a Code element has no Value child.
			result.Value = node["Value", this.NamespaceLogical].InnerText;

			System.Xml.XmlElement categoryRef = node["CategoryReference", this.NamespaceLogical];
			if (categoryRef != null)
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple categoryTriple = this.GetReferenceType(categoryRef);
				result.Category = this.GetCategory(categoryTriple);
			}

			result.AgencyId = codeList.AgencyId;
			result.Identifier = IdentifierService.GetNewIdentifier();
			foreach (XmlNode codeNode in this.GetNodes(node, "Code"))
			{
				Code c = this.GetLogicalCode(codeNode, codeList);
				// Child codes get the parent link before being added, giving a tree with
				// ParentCode pointing up one level.
				c.ParentCode = result;

				result.ChildCodes.Add(c);
			}

			return result;
		}

		private void PopulateCommonResponseDomain(XmlNode node, ResponseDomain subclass)
		{
			//// MissingValue
			if (node.Attributes["missingValue"] != null)
			{
				// missingValue is a space-separated list. Empty entries from repeated spaces are
				// dropped, so "  -1  -2" gives two values.
				foreach (string missingValue in node.Attributes["missingValue"].Value.Split(this.splitSpace, StringSplitOptions.RemoveEmptyEntries))
				{
					subclass.MissingValues.Add(missingValue);
				}
			}

			//// BlankIsMissingValue
			if (node.Attributes["blankIsMissingValue"] != null)
			{
				subclass.BlankIsMissingValue = System.Xml.XmlConvert.ToBoolean(node.Attributes["blankIsMissingValue"].Value);
			}

			//// ClassificationLevel
			if (node.Attributes["classificationLevel"] != null)
			{
				string classificationLevelString = node.Attributes["classificationLevel"].Value;
				// Only read when the attribute exists. A value that is not a CategoryRelation name
				// fails inside ToEnum.
				subclass.ClassificationLevel = classificationLevelString.ToEnum<CategoryRelation>();
			}

			//// OK, now handle those common attributes.
			this.PopulateMultilingualString(node, "Label", subclass.Label, false);
			this.PopulateMultilingualString(node, "Description", subclass.Description, false);
		}

		private ResponseText GetResponseText(XmlNode node)
		{
			ResponseText frag = new ResponseText();
			// The "d" prefix must be bound in NsManager. Text without xml:lang falls under the
			// current culture, and a repeated language is logged and then overwritten.
			foreach (XmlNode textNode in node.SelectNodes(@"./d:LiteralText/d:Text", this.NsManager))
			{
				string culture = null;
				XmlAttribute xmlAtt = textNode.Attributes["xml:lang"];
				if (xmlAtt != null)
				{
					culture = xmlAtt.InnerText;
				}

				if (culture == null)
				{
					culture = MultilingualString.CurrentCulture;
				}

				//// See if there are any languages that will be overwritted.
				if (frag.Text.ContainsKey(culture))
				{
					Logger.Instance.Log.Warn("Multiple identical languages found:" + textNode.Name);
				}

				this.PopulateCultureAndAudiences(textNode, frag.Text, culture);
			}

			return frag;
		}

		private CodeDomain GetCodeDomain(XmlNode node)
		{
			CodeDomain cd = new CodeDomain();
			// A code domain expects a CodeSchemeReference child in the reusable namespace, and the
			// list it points at may still be a stub at this point.
			IdentifierTriple t = this.GetReferenceType(node["CodeSchemeReference", this.NamespaceReusable]);
			cd.Codes = this.GetCodeScheme(t);
			this.PopulateCommonResponseDomain(node, cd);
			return cd;
		}

		private DateTimeDomain GetDateTimeDomain(XmlNode node)
		{
			DateTimeDomain dtd = new DateTimeDomain();

			if (node.Attributes["type"] != null)
			{
				string s = node.Attributes["type"].Value;
				// A blank or whitespace type attribute leaves DateTimeType unset.
				if (!string.IsNullOrWhiteSpace(s))
				{
					CodeValue cv = new CodeValue();
					cv.Value = s;
					dtd.DateTimeType = cv;
				}
			}

			if (node.Attributes["format"] != null)
			{
				dtd.DateFormat = node.Attributes["format"].Value;
			}

			this.PopulateCommonResponseDomain(node, dtd);
			return dtd;
		}

		private NumericDomain GetNumericDomain(XmlNode node)
		{
			NumericDomain nd = new NumericDomain();

			XmlNode rangeNode = node["NumberRange", this.NamespaceReusable];
			if (rangeNode != null)
			{
				XmlNode low = rangeNode["Low", this.NamespaceReusable];
				if (low != null)
				{
					if (low.Attributes["included"] != null)
					{
						nd.InclusiveLow = System.Xml.XmlConvert.ToBoolean(low.Attributes["included"].Value);
					}

					// The element text must be an XML decimal in invariant form, for example
					// "10.5", otherwise XmlConvert throws.
					nd.Low = System.Xml.XmlConvert.ToDecimal(low.InnerText);
				}

				XmlNode high = rangeNode["High", this.NamespaceReusable];
				if (high != null)
				{
					if (high.Attributes["included"] != null)
					{
						nd.InclusiveHigh = System.Xml.XmlConvert.ToBoolean(high.Attributes["included"].Value);
					}

					nd.High = System.Xml.XmlConvert.ToDecimal(high.InnerText);
				}
			}

			// Attributes are read after NumberRange, so startValue and endValue override the
			// range's Low and High when both appear.
			foreach (System.Xml.XmlAttribute a in node.Attributes)
			{
				if (a.Name == "type")
				{
					nd.NumericType = a.Value;
				}
				else if (a.Name == "scale")
				{
					nd.Scale = System.Xml.XmlConvert.ToInt32(a.Value);
				}
				else if (a.Name == "decimalPositions")
				{
					nd.DecimalPositions = System.Xml.XmlConvert.ToInt32(a.Value);
				}
				else if (a.Name == "startValue")
				{
					nd.Low = System.Xml.XmlConvert.ToDecimal(a.Value);
				}
				else if (a.Name == "endValue")
				{
					nd.High = System.Xml.XmlConvert.ToDecimal(a.Value);
				}
				else if (a.Name == "interval")
				{
					nd.Interval = System.Xml.XmlConvert.ToDouble(a.Value);
				}
			}

			this.PopulateCommonResponseDomain(node, nd);
			return nd;
		}

		private TextDomain GetTextDomain(XmlNode node)
		{
			TextDomain td = new TextDomain();

			if (node.Attributes["maxLength"] != null)
			{
				td.MaxLength = System.Xml.XmlConvert.ToInt32(node.Attributes["maxLength"].Value);
			}

			if (node.Attributes["minLength"] != null)
			{
				td.MinLength = System.Xml.XmlConvert.ToInt32(node.Attributes["minLength"].Value);
			}

			if (node.Attributes["regExp"] != null)
			{
				td.Regex = node.Attributes["regExp"].Value;
			}

			this.PopulateCommonResponseDomain(node, td);
			return td;
		}

		/// <summary>
		/// Runs in two passes. The first pass creates or fetches every activity and stores its XML
		/// node in UserData, so every construct exists before any is populated. The second pass
		/// then populates each one, and references between constructs resolve to the shared objects
		/// regardless of document order.
		/// </summary>
		private void InstantiatePopulateControlConstructs(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode controlConstructScheme in rootNode.SelectNodes("//d:ControlConstructScheme", this.NsManager))
			{
				// ComputationItem
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:ComputationItem", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					ActionActivity a = null;
					// The variable is always null here, so GetActionActivity is always called.
					if (null == a)
					{
						a = this.GetActionActivity(activityVersionInfo);
					}

					a.UserData["XmlNode"] = item;
				}

				// IfThenElse
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:IfThenElse", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetIfElseActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// Loop
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:Loop", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetCustomLoopActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// QuestionConstruct
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:QuestionConstruct", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetQuestionActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// RepeatUntil
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:RepeatUntil", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetCustomUntilActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// RepeatWhile
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:RepeatWhile", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetCustomWhileActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// Sequence
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:Sequence", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetCustomSequenceActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// StatementItem
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:StatementItem", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetStatementActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}
			}

			foreach (var activityPair in activities)
			{
				ActivityBase activity = activityPair.Value;
				// Only unpopulated activities with a stored node are read. Activities created
				// merely by reference and never defined keep no node and stay unpopulated.
				if (!activity.IsPopulated)
				{
					XmlNode node = null;

					if (activity.UserData.ContainsKey("XmlNode"))
					{
						node = (XmlNode)activity.UserData["XmlNode"];
					}

					if (node != null)
					{
						// Action
						if (activity is ActionActivity)
						{
							this.GetActionActivity(node);
						}
						else if (activity is CustomIfElseActivity)
						{
							this.GetIfElseActivity(node);
						}
						else if (activity is QuestionActivity)
						{
							this.GetQuestionActivity(node);
						}
						else if (activity is CustomWhileActivity)
						{
							this.GetCustomWhileActivity(node);
						}
						else if (activity is CustomLoopActivity)
						{
							this.GetCustomLoopActivity(node);
						}
						else if (activity is CustomUntilActivity)
						{
							this.GetCustomUntilActivity(node);
						}
						else if (activity is CustomSequenceActivity)
						{
							this.GetSequenceActivity(node);
						}
						else if (activity is StatementActivity)
						{
							this.GetStatementActivity(node);
						}
						else
						{
							// Any activity subclass not listed above stops the whole load.
							throw new InvalidOperationException("Unknown activity type: " + activity.GetType().Name);
						}

						//// Remove node after it has been processed and populated
						activity.UserData.Remove("XmlNode");
					}
				}
			}
		}

		public void InstantiatePopulateOrganizations(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//a:OrganizationScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode organizationNode in item.SelectNodes("./a:Organization", this.NsManager))
				{
					this.GetOrganization(organizationNode);
				}
			}
		}

		/// <summary>
		/// Every CodeScheme anywhere in the document is read, at any depth, because of the "//"
		/// path.
		/// </summary>
		private void InstantiatePopulateCodeSchemes(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode csn in rootNode.SelectNodes("//l:CodeScheme", this.NsManager))
			{
				this.GetCodeScheme(csn);
			}
		}

		private void InstantiatePopulateCategories(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//l:CategoryScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode categoryNode in item.SelectNodes("./l:Category", this.NsManager))
				{
					this.GetCategory(categoryNode);
				}
			}
		}

		private void InstantiatePopulateVariables(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode nd in rootNode.SelectNodes("//l:VariableScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode n in nd.SelectNodes("./l:Variable", this.NsManager))
				{
					this.GetVariable(n);
				}
			}
		}

		private void InstantiatePopulateVariableGroups(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode nd in rootNode.SelectNodes("//l:VariableScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode n in nd.SelectNodes("./l:VariableGroup", this.NsManager))
				{
					this.GetVariableGroup(n);
				}
			}
		}

		private void InstantiatePopulateConcepts(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//c:ConceptScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode conceptNode in item.SelectNodes("./c:Concept", this.NsManager))
				{
					this.GetConcept(conceptNode);
				}
			}
		}

		private void InstantiatePopulateInterviewerInstructions(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//d:InterviewerInstructionScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode instructionNode in item.SelectNodes("./d:Instruction", this.NsManager))
				{
					this.GetInterviewerInstruction(instructionNode);
				}
			}
		}

		private void InstantiatePopulateQuestions(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//d:QuestionScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode questionNode in item.SelectNodes("./d:QuestionItem", this.NsManager))
				{
					this.GetQuestion(questionNode);
				}
			}
		}

		private void InstantiatePopulateUniverses(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//c:UniverseScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode universeNode in item.SelectNodes("./c:Universe", this.NsManager))
				{
					this.GetUniverse(universeNode);
				}
			}
		}

		/// <summary>
		/// Inline schemes are read before references, so the result collection keeps that order.
		/// </summary>
		private void PopulateControlConstructSchemes(System.Xml.XmlNode parent, System.Collections.ObjectModel.Collection<ControlConstructScheme> schemes)
		{
			foreach (XmlNode node in this.GetNodes(parent, "ControlConstructScheme", this.NamespaceDataCollection))
			{
				ControlConstructScheme scheme = this.GetControlConstructScheme(node);
				schemes.Add(scheme);
			}

			// Process References
			foreach (XmlNode node in this.GetNodes(parent, "ControlConstructSchemeReference", this.NamespaceRenbetra))
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = this.GetReferenceType(node);
				ControlConstructScheme scheme = this.GetControlConstructScheme(triple);
				schemes.Add(scheme);
			}
		}

		private ControlConstructScheme GetControlConstructScheme(IdentifierTriple triple)
		{
			ControlConstructScheme scheme = null;
			if (this.ItemCache.TryGetItem<ControlConstructScheme>(triple, out scheme))
			{
				return scheme;
			}
			else
			{
				scheme = new ControlConstructScheme { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = scheme;
			}

			return scheme;
		}

		private ControlConstructScheme GetControlConstructScheme(XmlNode node)
		{
			return this.GetControlConstructScheme(node, this.notes);
		}
	}
}
