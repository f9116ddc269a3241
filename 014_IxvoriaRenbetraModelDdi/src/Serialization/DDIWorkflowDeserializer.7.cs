using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;
using Ixvoria.Renbetra.Model.Ddi.Compat;
using Ixvoria.Renbetra.Model.Ddi.Manager;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;


namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
	public partial class DDIWorkflowDeserializer : DDIWorkflowBase
	{
		private void PopulateLocation(XmlNode node, Location location)
		{
			this.PopulateMultilingualString(node, "LocationName", location.Name, false);
			this.PopulateMultilingualString(node, "Nickname", location.Nickame, false);
			// Addresses, phones, URLs, emails and messaging entries are appended, so populating
			// the same location twice duplicates them.
			foreach (XmlNode xmlNode in node.SelectNodes("./a:Address", this.NsManager))
			{
				Address address = this.GetAddress(xmlNode);
				location.Addresses.Add(address);
			}
			XmlNode xmlNode2 = node["Country", this.NamespaceArchive];
			if (xmlNode2 != null)
			{
				Country country = new Country();
				country.CountryName = xmlNode2.InnerText;
				if (xmlNode2.Attributes.Count != 0)
				{
					XmlAttribute xmlAttribute = xmlNode2.Attributes["code"];
					if (xmlAttribute != null)
					{
						country.Iso2LetterCountryCode = xmlAttribute.Value;
					}
				}
			}
			foreach (XmlNode xmlNode3 in node.SelectNodes("./a:Telephone", this.NsManager))
			{
				Telephone telephone = this.GetTelephone(xmlNode3);
				location.TelephoneNumbers.Add(telephone);
			}
			foreach (XmlNode xmlNode5 in node.SelectNodes("./a:URL", this.NsManager))
			{
				Uri uri;
				// URLs that cannot be parsed are dropped silently.
				if (Uri.TryCreate(xmlNode5.InnerText, UriKind.RelativeOrAbsolute, out uri))
				{
					location.Urls.Add(uri);
				}
			}
			foreach (XmlNode xmlNode6 in node.SelectNodes("./a:Email", this.NsManager))
			{
				location.Emails.Add(xmlNode6.InnerText);
			}
			foreach (XmlNode xmlNode4 in node.SelectNodes("./a:InstantMessaging", this.NsManager))
			{
				InstantMessaging instantMessaging = this.GetInstantMessaging(xmlNode4);
				location.IMs.Add(instantMessaging);
			}
		}

		private InstantMessaging GetInstantMessaging(XmlNode node)
		{
			InstantMessaging instantMessaging = new InstantMessaging();
			instantMessaging.Address = node.InnerText;
			if (node.Attributes.Count != 0)
			{
				XmlAttribute xmlAttribute = node.Attributes["type"];
				if (xmlAttribute != null)
				{
					string text = xmlAttribute.InnerText;
					instantMessaging.Type = (CodeValue)text;
				}
			}
			return instantMessaging;
		}

		private Telephone GetTelephone(XmlNode node)
		{
			Telephone telephone = new Telephone();
			telephone.TelephoneNumber = node.InnerText;
			if (node.Attributes.Count != 0)
			{
				XmlAttribute xmlAttribute = node.Attributes["type"];
				if (xmlAttribute != null)
				{
					string text = xmlAttribute.InnerText;
					telephone.Type = (CodeValue)text;
				}
			}
			return telephone;
		}

		private Address GetAddress(XmlNode node)
		{
			Address address = new Address();
			if (node.Attributes.Count != 0)
			{
				XmlAttribute xmlAttribute = node.Attributes["type"];
				if (xmlAttribute != null)
				{
					// The type attribute text is taken as a code value without checking it against
					// any list.
					address.AddressType = (CodeValue)xmlAttribute.InnerText;
				}
			}
			if (node["Line", this.NamespaceArchive] != null)
			{
				address.Line = node["Line", this.NamespaceArchive].InnerText;
			}
			if (node["City", this.NamespaceArchive] != null)
			{
				address.City = node["City", this.NamespaceArchive].InnerText;
			}
			if (node["State", this.NamespaceArchive] != null)
			{
				address.State = node["State", this.NamespaceArchive].InnerText;
			}
			if (node["Postal", this.NamespaceArchive] != null)
			{
				address.Postal = node["Postal", this.NamespaceArchive].InnerText;
			}
			return address;
		}

		private Uri GetUri(XmlNode node)
		{
			Uri uri = null;
			// RelativeOrAbsolute accepts almost any text as a relative URI; on failure a warning
			// is logged and null is returned.
			if (Uri.TryCreate(node.InnerText, UriKind.RelativeOrAbsolute, out uri))
			{
				return uri;
			}
			Logger.Instance.Log.Warn("Not a valid URI: " + node.InnerText);
			return null;
		}

		private void PopulatePhysicalInstances(XmlNode parent, Collection<PhysicalInstance> schemes)
		{
			// Inline instances are read and populated; references found after them only resolve to
			// cached or stub instances that another element may populate.
			foreach (XmlNode xmlNode in this.GetNodes(parent, "PhysicalInstance", this.NamespacePhysicalInstance))
			{
				PhysicalInstance physicalInstance = this.GetPhysicalInstance(xmlNode);
				schemes.Add(physicalInstance);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(parent, "PhysicalInstanceReference", this.NamespaceRenbetra))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				PhysicalInstance physicalInstance2 = this.GetPhysicalInstance(referenceType);
				schemes.Add(physicalInstance2);
			}
		}

		private PhysicalInstance GetPhysicalInstance(IdentifierTriple triple)
		{
			PhysicalInstance physicalInstance;
			// The cache is keyed by the identifier triple, so every reference to the same triple,
			// in any order, shares one PhysicalInstance.
			if (this.ItemCache.TryGetItem<PhysicalInstance>(triple, out physicalInstance))
			{
				return physicalInstance;
			}
			physicalInstance = new PhysicalInstance
			{
				CompositeId = triple,
				IsPopulated = false
			};
			// The stub is cached before it is populated, so a reference met before its full
			// element resolves to the same object, which is filled in once the element is read.
			this.ItemCache[triple] = physicalInstance;
			return physicalInstance;
		}

		private string GetProprietaryInfo(XmlNode node, string key)
		{
			// The key is placed inside the XPath literal as is, so it must not contain a single
			// quote. The ".//" search finds the first matching property at any depth below the
			// node.
			XmlNode xmlNode = node.SelectSingleNode(".//r:ProprietaryProperty[@name='" + key + "']", this.NsManager);
			if (xmlNode == null)
			{
				return null;
			}
			return xmlNode.InnerText;
		}

		public PhysicalInstance GetPhysicalInstance(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			PhysicalInstance physicalInstance = this.GetPhysicalInstance(versionInfo);
			// An instance that is already populated is returned as is; a second element with the
			// same triple is not read again.
			if (physicalInstance.IsPopulated)
			{
				return physicalInstance;
			}
			this.PopulatePhysicalInstance(node, physicalInstance);
			return physicalInstance;
		}

		public void PopulatePhysicalInstance(XmlNode node, PhysicalInstance item)
		{
			this.AddVersionInfo(item, node);
			XmlElement xmlElement = node["Citation", this.NamespaceReusable];
			if (xmlElement != null)
			{
				item.DublinCoreMetadata = this.GetDublinCore(xmlElement);
			}
			foreach (XmlNode xmlNode in this.GetNodes(node, "Fingerprint"))
			{
				Fingerprint fingerprint = this.GetFingerprint(xmlNode);
				item.Fingerprints.Add(fingerprint);
			}

			this.PopulateCoverage(node, item.Coverage);
			this.PopulateOtherMaterial(node, item.OtherMaterials, this.NamespaceReusable, "OtherMaterial");
			// Notes are gathered into a local collection only to turn them into custom fields on
			// this item.
			Collection<Note> collection = new Collection<Note>();
			this.InstantiatePopulateNotes(node, collection);
			this.AddCustomFields(item, collection);
			XmlElement xmlElement2 = node["GrossFileStructure", this.NamespacePhysicalInstance];
			if (xmlElement2 != null)
			{
				// The file structure is an existing child object of the instance; only its
				// identifier and case quantity are taken from the element.
				item.FileStructure.Identifier = this.GetIdAttribute(xmlElement2, item.FileStructure);
				XmlElement xmlElement3 = xmlElement2["CaseQuantity", this.NamespacePhysicalInstance];
				if (xmlElement3 != null)
				{
					int num = 0;
					// A case quantity that is not an integer is ignored rather than thrown,
					// leaving CaseQuantity unset.
					if (int.TryParse(xmlElement3.InnerText, out num))
					{
						item.FileStructure.CaseQuantity = new int?(num);
					}
				}
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "RecordLayoutReference"))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				// References with an empty identifier are skipped, so no layout is cached under an
				// empty triple.
				if (!(referenceType.Identifier == Guid.Empty))
				{
					RecordLayout recordLayout = this.GetRecordLayout(referenceType);
					item.RecordLayouts.Add(recordLayout);
				}
			}
			foreach (XmlNode xmlNode3 in this.GetNodes(node, "DataFileIdentification"))
			{
				DataFileIdentification dataFileIdentification = this.GetDataFileIdentification(xmlNode3);
				if (dataFileIdentification != null)
				{
					item.FileIdentifications.Add(dataFileIdentification);
				}
			}
			XmlElement xmlElement4 = node["ProprietaryInfo", this.NamespaceReusable];
			if (xmlElement4 != null)
			{
				string proprietaryInfo = this.GetProprietaryInfo(xmlElement4, "extension:Formats");
				if (!string.IsNullOrWhiteSpace(proprietaryInfo))
				{
					// The "extension:Formats" property holds a JSON array of code values; blank or
					// null entries are dropped below.
					List<CodeValue> list = JsonConvert.DeserializeObject<List<CodeValue>>(proprietaryInfo);
					if (list != null)
					{
						foreach (CodeValue codeValue in list)
						{
							if (!CodeValue.IsNullOrWhiteSpace(codeValue))
							{
								item.Formats.Add(codeValue);
							}
						}
					}
				}
				// The single "extension:Format" value is used only when the JSON list under
				// "extension:Formats" gave no usable entries.
				if (item.Formats.Count == 0)
				{
					string proprietaryInfo2 = this.GetProprietaryInfo(xmlElement4, "extension:Format");
					if (!string.IsNullOrWhiteSpace(proprietaryInfo2))
					{
						item.Formats.Add(new CodeValue(proprietaryInfo2));
					}
				}
				item.Delimiter = this.GetProprietaryInfo(xmlElement4, "extension:Delimiter");
			}
			foreach (XmlNode xmlNode4 in node.SelectNodes("./pi:Statistics/pi:VariableStatistics", this.NsManager))
			{
				VariableStatistic variableStatistic = this.GetVariableStatistic(xmlNode4);
				// Statistics carry no version info of their own, so they take the agency and
				// version of the enclosing physical instance and are marked populated at once.
				variableStatistic.AgencyId = item.AgencyId;
				variableStatistic.Version = item.Version;
				variableStatistic.IsPopulated = true;
				item.Statistics.Add(variableStatistic);
			}
			// IsPopulated is set only after every part is read, so an exception partway leaves the
			// cached instance unpopulated and a later element with the same triple will fill it
			// again.
			item.IsPopulated = true;
		}

		private VariableStatistic GetVariableStatistic(XmlNode node)
		{
			VariableStatistic variableStatistic = new VariableStatistic();
			XmlNode xmlNode = node["VariableReference", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode);
				variableStatistic.VariableReference = this.GetVariable(referenceType);
			}
			xmlNode = node["TotalResponses", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				// XmlConvert.ToInt32 throws on text that is not an integer in the XML format or is
				// outside the Int32 range, even though the result is widened to long.
				variableStatistic.TotalResponses = new long?((long)XmlConvert.ToInt32(xmlNode.InnerText));
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "SummaryStatistic"))
			{
				SummaryStatistic summaryStatistic = this.GetSummaryStatistic(xmlNode2);
				variableStatistic.SummaryStatistics.Add(summaryStatistic);
			}
			foreach (XmlNode xmlNode3 in this.GetNodes(node, "CategoryStatistics"))
			{
				// Category statistics are given the resolved variable, so the variable reference
				// must be read before them.
				CategoryStatistics categoryStatistics = this.GetCategoryStatistics(xmlNode3, variableStatistic.VariableReference);
				variableStatistic.UnfilteredCategoryStatistics.Add(categoryStatistics);
			}
			return variableStatistic;
		}

		private CategoryStatistics GetCategoryStatistics(XmlNode node, Variable variable)
		{
			CategoryStatistics categoryStatistics = new CategoryStatistics();
			XmlNode xmlNode = node["CategoryValue", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				categoryStatistics.CategoryValue = xmlNode.InnerText;
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "CategoryStatistic"))
			{
				CategoryStatistic categoryStatistic = this.GetCategoryStatistic(xmlNode2);
				categoryStatistics.Statistics.Add(categoryStatistic);
			}
			return categoryStatistics;
		}

		private CategoryStatistic GetCategoryStatistic(XmlNode node)
		{
			CategoryStatistic categoryStatistic = new CategoryStatistic();
			XmlNode xmlNode = node["CategoryStatisticType", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				categoryStatistic.CategoryStatisticType = (CodeValue)xmlNode.InnerText;
			}
			xmlNode = node["Weighted", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				// XmlConvert.ToBoolean accepts only "true", "false", "1" and "0" and throws
				// otherwise.
				categoryStatistic.IsWeighted = XmlConvert.ToBoolean(xmlNode.InnerText);
			}
			xmlNode = node["Value", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				// XmlConvert parses with the invariant XML number format, so "1.5" is read the
				// same under any culture and "1,5" throws.
				categoryStatistic.Value = XmlConvert.ToDouble(xmlNode.InnerText);
			}
			return categoryStatistic;
		}

		private SummaryStatistic GetSummaryStatistic(XmlNode node)
		{
			SummaryStatistic summaryStatistic = new SummaryStatistic();
			XmlNode xmlNode = node["SummaryStatisticType", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				summaryStatistic.SummaryStatisticType = (CodeValue)xmlNode.InnerText;
			}
			xmlNode = node["Weighted", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				summaryStatistic.IsWeighted = XmlConvert.ToBoolean(xmlNode.InnerText);
			}
			xmlNode = node["Value", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				summaryStatistic.Value = XmlConvert.ToDouble(xmlNode.InnerText);
			}
			return summaryStatistic;
		}

		private DataFileIdentification GetDataFileIdentification(XmlNode node)
		{
			DataFileIdentification dataFileIdentification = new DataFileIdentification();
			dataFileIdentification.Identifier = this.GetIdAttribute(node, dataFileIdentification);
			foreach (XmlNode xmlNode in this.GetNodes(node, "Location", this.NamespacePhysicalInstance))
			{
				string innerText = xmlNode.InnerText;
				// A location written as "key|value" becomes a keyed entry; anything else,
				// including text with more than one "|", is stored whole as the current value. For
				// example "en|Data folder" sets key "en" to "Data folder".
				string[] array = innerText.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
				if (array.Length == 2)
				{
					dataFileIdentification.HumanReadableLocation[array[0]] = array[1];
				}
				else
				{
					// Each location without a single "|" overwrites the current value, so with
					// several such elements the last one wins.
					dataFileIdentification.HumanReadableLocation.Current = innerText;
				}
			}
			XmlNode xmlNode2 = node["Path", this.NamespacePhysicalInstance];
			if (xmlNode2 != null)
			{
				dataFileIdentification.Path = xmlNode2.InnerText;
				if (xmlNode2.Attributes["isPublic"] != null)
				{
					dataFileIdentification.IsPublic = XmlConvert.ToBoolean(xmlNode2.Attributes["isPublic"].InnerText);
				}
			}
			xmlNode2 = node["URI", this.NamespacePhysicalInstance];
			Uri uri;
			// A URI that does not parse is ignored and leaves Uri unset.
			if (xmlNode2 != null && Uri.TryCreate(xmlNode2.InnerText, UriKind.RelativeOrAbsolute, out uri))
			{
				dataFileIdentification.Uri = uri;
				if (xmlNode2.Attributes["isPublic"] != null)
				{
					// When both Path and URI carry isPublic, the URI value is read last and wins.
					dataFileIdentification.IsPublic = XmlConvert.ToBoolean(xmlNode2.Attributes["isPublic"].InnerText);
				}
			}
			// A file identification with an empty identifier and the "urn:x:empty" URI counts as a
			// placeholder and yields null, so callers only add non-null results.
			if (dataFileIdentification.Identifier == Guid.Empty && dataFileIdentification.Uri.ToString() == "urn:x:empty")
			{
				return null;
			}
			return dataFileIdentification;
		}

		private Fingerprint GetFingerprint(XmlNode node)
		{
			Fingerprint fingerprint = new Fingerprint();
			XmlElement xmlElement = node["Value", this.NamespacePhysicalInstance];
			if (xmlElement != null)
			{
				fingerprint.FingerprintValue = xmlElement.InnerText;
			}
			xmlElement = node["AlgorithmSpecification", this.NamespacePhysicalInstance];
			if (xmlElement != null)
			{
				fingerprint.AlgorithmSpecification = xmlElement.InnerText;
			}
			xmlElement = node["AlgorithmVersion", this.NamespacePhysicalInstance];
			if (xmlElement != null)
			{
				fingerprint.AlgorithmVersion = xmlElement.InnerText;
			}
			return fingerprint;
		}

		private void PopulateRecordLayoutSchemes(XmlNode parent, Collection<RecordLayoutScheme> schemes)
		{
			foreach (XmlNode xmlNode in this.GetNodes(parent, "RecordLayoutScheme", this.NamespacePhysicalDataProduct))
			{
				RecordLayoutScheme recordLayoutScheme = this.GetRecordLayoutScheme(xmlNode);
				schemes.Add(recordLayoutScheme);
			}
			// References resolve to the same cached object as an inline scheme with that triple,
			// so one scheme can appear more than once in the collection.
			foreach (XmlNode xmlNode2 in this.GetNodes(parent, "RecordLayoutSchemeReference", this.NamespaceRenbetra))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				RecordLayoutScheme recordLayoutScheme2 = this.GetRecordLayoutScheme(referenceType);
				schemes.Add(recordLayoutScheme2);
			}
		}

		private RecordLayoutScheme GetRecordLayoutScheme(IdentifierTriple triple)
		{
			RecordLayoutScheme recordLayoutScheme;
			if (this.ItemCache.TryGetItem<RecordLayoutScheme>(triple, out recordLayoutScheme))
			{
				return recordLayoutScheme;
			}
			recordLayoutScheme = new RecordLayoutScheme
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = recordLayoutScheme;
			return recordLayoutScheme;
		}

		public RecordLayoutScheme GetRecordLayoutScheme(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			RecordLayoutScheme recordLayoutScheme = this.GetRecordLayoutScheme(versionInfo);
			if (recordLayoutScheme.IsPopulated)
			{
				return recordLayoutScheme;
			}
			this.PopulateRecordLayoutScheme(node, recordLayoutScheme);
			return recordLayoutScheme;
		}

		public void PopulateRecordLayoutScheme(XmlNode node, RecordLayoutScheme item)
		{
			this.AddVersionInfo(item, node);
			this.PopulateMultilingualString(node, "RecordLayoutSchemeName", item.ItemName, false);
			this.PopulateMultilingualString(node, "Label", item.Label, false);
			this.PopulateMultilingualString(node, "Description", item.Description, false);
			// Inline layouts are added before referenced ones, so the collection keeps that order.
			foreach (XmlNode xmlNode in this.GetNodes(node, "RecordLayout", this.NamespacePhysicalDataProduct))
			{
				RecordLayout recordLayout = this.GetRecordLayout(xmlNode);
				item.RecordLayouts.Add(recordLayout);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "RecordLayoutReference"))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				RecordLayout recordLayout2 = this.GetRecordLayout(referenceType);
				item.RecordLayouts.Add(recordLayout2);
			}
			item.IsPopulated = true;
		}

		private RecordLayout GetRecordLayout(IdentifierTriple triple)
		{
			RecordLayout recordLayout;
			if (this.ItemCache.TryGetItem<RecordLayout>(triple, out recordLayout))
			{
				return recordLayout;
			}
			recordLayout = new RecordLayout
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = recordLayout;
			return recordLayout;
		}

		public RecordLayout GetRecordLayout(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			RecordLayout recordLayout = this.GetRecordLayout(versionInfo);
			if (recordLayout.IsPopulated)
			{
				return recordLayout;
			}
			this.PopulateRecordLayout(node, recordLayout);
			return recordLayout;
		}

		public void PopulateRecordLayout(XmlNode node, RecordLayout item)
		{
			this.AddVersionInfo(item, node);
			XmlNode xmlNode = node["PhysicalStructureReference", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode);
				// A reference with an empty identifier or the "EmptyReference" agency counts as no
				// physical structure, and the property keeps its previous value.
				if (referenceType.Identifier != Guid.Empty && referenceType.AgencyId != "EmptyReference")
				{
					PhysicalStructure physicalStructure = this.GetPhysicalStructure(referenceType);
					item.PhysicalStructure = physicalStructure;
				}
			}
			XmlAttribute xmlAttribute = node.Attributes["namesOnFirstRow"];
			if (xmlAttribute != null)
			{
				item.IsFirstRowHeader = XmlConvert.ToBoolean(xmlAttribute.InnerText);
			}
			xmlNode = node["CharacterSet", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.CharacterSet = (CodeValue)xmlNode.InnerText;
			}
			xmlNode = node["ArrayBase", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				// XmlConvert.ToInt32 throws on malformed or out-of-range text, which aborts
				// populating this layout.
				item.ArrayBase = XmlConvert.ToInt32(xmlNode.InnerText);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "DataItem"))
			{
				DataItem dataItem = this.GetDataItem(xmlNode2);
				item.DataItems.Add(dataItem);
			}
			item.IsPopulated = true;
		}

		private DataItem GetDataItem(XmlNode node)
		{
			DataItem dataItem = new DataItem();
			XmlNode xmlNode = node["VariableReference", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode);
				// Same placeholder rule as for the physical structure: such a variable reference
				// leaves Variable unset.
				if (referenceType.Identifier != Guid.Empty && referenceType.AgencyId != "EmptyReference")
				{
					dataItem.Variable = this.GetVariable(referenceType);
				}
			}
			XmlNode xmlNode2 = node["PhysicalLocation", this.NamespacePhysicalDataProduct];
			if (xmlNode2 != null)
			{
				xmlNode = xmlNode2["StorageFormat", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.StorageFormat = (CodeValue)xmlNode.InnerText;
				}
				xmlNode = xmlNode2["Delimiter", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					// ToEnum governs how an unrecognised delimiter name is handled.
					dataItem.Delimiter = new DelimiterType?(xmlNode.InnerText.ToEnum<DelimiterType>());
				}
				xmlNode = xmlNode2["StartPosition", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.StartPosition = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["ArrayPosition", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.ArrayPosition = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["EndPosition", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.EndPosition = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["Width", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.Width = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["DecimalPositions", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.DecimalPositions = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["DecimalSeparator", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					string innerText = xmlNode.InnerText;
					// Only a single character is accepted; an empty or longer value is stored as
					// '\0'.
					dataItem.DecimalSeparator = ((innerText.Length == 1) ? Convert.ToChar(innerText) : '\0');
				}
				xmlNode = xmlNode2["DigitGroupSeparator", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					string innerText2 = xmlNode.InnerText;
					dataItem.DigitGroupSeparator = ((innerText2.Length == 1) ? Convert.ToChar(innerText2) : '\0');
				}
				xmlNode = xmlNode2["LanguageOfData", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					string innerText3 = xmlNode.InnerText;
					xmlNode = xmlNode2["LocaleOfData", this.NamespacePhysicalDataProduct];
					if (xmlNode != null)
					{
						CultureInfo cultureInfo = null;
						// Language and locale are joined with a hyphen, so "en" and "US" are tried
						// as "en-US"; when parsing fails CultureOfData is set to whatever the
						// parser returns in its out value.
						CultureInfoParser.TryParse(innerText3 + "-" + xmlNode.InnerText, out cultureInfo);
						dataItem.CultureOfData = cultureInfo;
					}
					else
					{
						CultureInfo cultureInfo2 = null;
						CultureInfoParser.TryParse(innerText3, out cultureInfo2);
						dataItem.CultureOfData = cultureInfo2;
					}
				}
			}
			return dataItem;
		}

		private Compat.Ddi31RecordRelationship GetRecordRelationship(IdentifierTriple triple)
		{
			Compat.Ddi31RecordRelationship ddi31RecordRelationship;
			if (this.ItemCache.TryGetItem<Compat.Ddi31RecordRelationship>(triple, out ddi31RecordRelationship))
			{
				return ddi31RecordRelationship;
			}
			ddi31RecordRelationship = new Compat.Ddi31RecordRelationship
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = ddi31RecordRelationship;
			return ddi31RecordRelationship;
		}

		public Compat.Ddi31RecordRelationship GetRecordRelationship(XmlNode node, Collection<Note> notes)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			Compat.Ddi31RecordRelationship recordRelationship = this.GetRecordRelationship(versionInfo);
			if (recordRelationship.IsPopulated)
			{
				return recordRelationship;
			}
			this.PopulateRecordRelationship(node, recordRelationship, notes);
			return recordRelationship;
		}

		public void PopulateRecordRelationship(XmlNode node, Compat.Ddi31RecordRelationship item, Collection<Note> notes)
		{
			this.AddVersionInfo(item, node);
			this.PopulateMultilingualString(node, "RecordRelationshipName", item.ItemName, false);
			this.PopulateMultilingualString(node, "Label", item.Label, false);
			this.PopulateMultilingualString(node, "Description", item.Description, false);
			XmlNode xmlNode = node["RecordReferenceSource", this.NamespaceLogical];
			// The relationship type is set only when the "relation" attribute is present; ToEnum
			// governs what happens with an unknown name.
			if (xmlNode != null && xmlNode.Attributes["relation"] != null)
			{
				item.RelationshipType = xmlNode.Attributes["relation"].InnerText.ToEnum<RecordRelationshipType>();
			}
			XmlNode xmlNode2 = node.SelectSingleNode("./l:RecordReferenceSource/l:VariableReference", this.NsManager);
			if (xmlNode2 != null)
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				// The null checks guard against GetReferenceType returning no triple for a
				// malformed reference.
				if (referenceType != null)
				{
					item.SourceVariable = this.GetVariable(referenceType);
				}
			}
			xmlNode2 = node.SelectSingleNode("./l:RecordReferenceTarget", this.NsManager);
			if (xmlNode2 != null)
			{
				IdentifierTriple referenceType2 = this.GetReferenceType(xmlNode2);
				if (referenceType2 != null)
				{
					item.TargetRecord = this.GetLogicalRecord(referenceType2);
				}
			}
			// The source logical record and the target variable are not read from the element but
			// from notes keyed by this item's identifier, each value parsed as a reference string.
			string firstNoteValue = notes.GetFirstNoteValue(item.CompositeId, "renbetra:RecordRelationship:Source:LogicalRecordReference");
			if (!string.IsNullOrEmpty(firstNoteValue))
			{
				IdentifierTriple identifierTriple = this.ParseIrdi(firstNoteValue);
				// A note value that does not parse to a triple leaves the property unset.
				if (identifierTriple != null)
				{
					item.SourceRecord = this.GetLogicalRecord(identifierTriple);
				}
			}
			firstNoteValue = notes.GetFirstNoteValue(item.CompositeId, "renbetra:RecordRelationship:Target:VariableReference");
			if (!string.IsNullOrEmpty(firstNoteValue))
			{
				IdentifierTriple identifierTriple2 = this.ParseIrdi(firstNoteValue);
				if (identifierTriple2 != null)
				{
					item.TargetVariable = this.GetVariable(identifierTriple2);
				}
			}
			item.IsPopulated = true;
		}

		private void PopulatePhysicalStructureSchemes(XmlNode parent, Collection<PhysicalStructureScheme> schemes)
		{
			foreach (XmlNode xmlNode in this.GetNodes(parent, "PhysicalStructureScheme", this.NamespacePhysicalDataProduct))
			{
				PhysicalStructureScheme physicalStructureScheme = this.GetPhysicalStructureScheme(xmlNode);
				schemes.Add(physicalStructureScheme);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(parent, "PhysicalStructureSchemeReference", this.NamespaceRenbetra))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				PhysicalStructureScheme physicalStructureScheme2 = this.GetPhysicalStructureScheme(referenceType);
				schemes.Add(physicalStructureScheme2);
			}
		}

		private PhysicalStructure GetPhysicalStructure(IdentifierTriple triple)
		{
			PhysicalStructure physicalStructure;
			if (this.ItemCache.TryGetItem<PhysicalStructure>(triple, out physicalStructure))
			{
				return physicalStructure;
			}
			physicalStructure = new PhysicalStructure
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = physicalStructure;
			return physicalStructure;
		}

		public PhysicalStructure GetPhysicalStructure(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			PhysicalStructure physicalStructure = this.GetPhysicalStructure(versionInfo);
			if (physicalStructure.IsPopulated)
			{
				return physicalStructure;
			}
			this.PopulatePhysicalStructure(node, physicalStructure);
			return physicalStructure;
		}

		public void PopulatePhysicalStructure(XmlNode node, PhysicalStructure item)
		{
			this.AddVersionInfo(item, node);
			XmlNode xmlNode = node["Format", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.Format = (CodeValue)xmlNode.InnerText;
			}
			xmlNode = node["DefaultDelimiter", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.DefaultDelimiter = xmlNode.InnerText;
			}
			xmlNode = node["DefaultDecimalPositions", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.DefaultDecimalPositions = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
			}
			xmlNode = node["DefaultDecimalSeparator", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				// Convert.ToChar on a string throws unless it has exactly one character.
				item.DefaultDecimalSeparator = Convert.ToChar(xmlNode.InnerText);
			}
			xmlNode = node["DefaultDigitGroupSeparator", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.DefaultDigitGroupSeparator = Convert.ToChar(xmlNode.InnerText);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "GrossRecordStructure"))
			{
				GrossRecordStructure grossRecordStructure = this.GetGrossRecordStructure(xmlNode2);
				item.RecordStructures.Add(grossRecordStructure);
			}
			item.IsPopulated = true;
		}

		private GrossRecordStructure GetGrossRecordStructure(XmlNode node)
		{
			GrossRecordStructure grossRecordStructure = new GrossRecordStructure();
			grossRecordStructure.Identifier = this.GetIdAttribute(node, grossRecordStructure);
			XmlNode xmlNode = node["LogicalRecordReference", this.NamespacePhysicalDataProduct];
			// The LogicalRecordReference element is read without a null check, and only a
			// non-empty identifier is kept as the reference.
			IdentifierTriple referenceType = this.GetReferenceType(xmlNode);
			if (referenceType.Identifier != Guid.Empty)
			{
				grossRecordStructure.LogicalRecordReference = referenceType;
			}
			return grossRecordStructure;
		}

		private PhysicalStructureScheme GetPhysicalStructureScheme(IdentifierTriple triple)
		{
			PhysicalStructureScheme physicalStructureScheme;
			if (this.ItemCache.TryGetItem<PhysicalStructureScheme>(triple, out physicalStructureScheme))
			{
				return physicalStructureScheme;
			}
			physicalStructureScheme = new PhysicalStructureScheme
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = physicalStructureScheme;
			return physicalStructureScheme;
		}

		public PhysicalStructureScheme GetPhysicalStructureScheme(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			PhysicalStructureScheme physicalStructureScheme = this.GetPhysicalStructureScheme(versionInfo);
			if (physicalStructureScheme.IsPopulated)
			{
				return physicalStructureScheme;
			}
			this.PopulatePhysicalStructureScheme(node, physicalStructureScheme);
			return physicalStructureScheme;
		}

		public void PopulatePhysicalStructureScheme(XmlNode node, PhysicalStructureScheme item)
		{
			this.AddVersionInfo(item, node);
			this.PopulateMultilingualString(node, "PhysicalStructureSchemeName", item.ItemName, false);
			this.PopulateMultilingualString(node, "Label", item.Label, false);
			this.PopulateMultilingualString(node, "Description", item.Description, false);
			// Inline structures are populated here; references only resolve through the cache and
			// may stay unpopulated until their element is read.
			foreach (XmlNode xmlNode in this.GetNodes(node, "PhysicalStructure"))
			{
				PhysicalStructure physicalStructure = this.GetPhysicalStructure(xmlNode);
				item.PhysicalStructures.Add(physicalStructure);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "PhysicalStructureReference"))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				PhysicalStructure physicalStructure2 = this.GetPhysicalStructure(referenceType);
				item.PhysicalStructures.Add(physicalStructure2);
			}
			item.IsPopulated = true;
		}
	}
}
