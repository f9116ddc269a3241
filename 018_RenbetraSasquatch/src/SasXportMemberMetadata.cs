namespace Renbetra.Sasquatch;

public sealed class SasXportLabelDefinitionDescription
{
	internal SasXportLabelDefinitionDescription(
		SasXportLabelSectionKind sectionKind,
		int sourceIndex,
		ushort variableNumber,
		int nameByteLength,
		int labelByteLength,
		int formatDescriptionByteLength,
		int informatDescriptionByteLength,
		string name,
		string label,
		string formatDescription,
		string informatDescription,
		long absoluteOffset)
	{
		// None is refused because a definition always comes from a real label section.
		if (sectionKind == SasXportLabelSectionKind.None)
			throw new ArgumentOutOfRangeException(nameof(sectionKind));
		ArgumentOutOfRangeException.ThrowIfNegative(sourceIndex);
		// Byte lengths are kept separately from the decoded strings because decoding can change
		// the character count; each is only checked to be non-negative.
		ArgumentOutOfRangeException.ThrowIfNegative(nameByteLength);
		ArgumentOutOfRangeException.ThrowIfNegative(labelByteLength);
		ArgumentOutOfRangeException.ThrowIfNegative(
			formatDescriptionByteLength);
		ArgumentOutOfRangeException.ThrowIfNegative(
			informatDescriptionByteLength);
		ArgumentOutOfRangeException.ThrowIfNegative(absoluteOffset);
		// Name and label are required, but the format and informat descriptions are stored without
		// a null check.
		Name = name
			?? throw new ArgumentNullException(nameof(name));
		Label = label
			?? throw new ArgumentNullException(nameof(label));

		SectionKind = sectionKind;
		SourceIndex = sourceIndex;
		VariableNumber = variableNumber;
		NameByteLength = nameByteLength;
		LabelByteLength = labelByteLength;
		FormatDescriptionByteLength = formatDescriptionByteLength;
		InformatDescriptionByteLength = informatDescriptionByteLength;
		FormatDescription = formatDescription;
		InformatDescription = informatDescription;
		AbsoluteOffset = absoluteOffset;
	}

	public SasXportLabelSectionKind SectionKind { get; }

	/// <summary>
	/// Zero-based position in the section.
	/// </summary>
	public int SourceIndex { get; }

	public ushort VariableNumber { get; }

	public int NameByteLength { get; }

	public int LabelByteLength { get; }

	public int FormatDescriptionByteLength { get; }

	public int InformatDescriptionByteLength { get; }

	public string Name { get; }

	public string Label { get; }

	public string FormatDescription { get; }

	public string InformatDescription { get; }

	public long AbsoluteOffset { get; }
}

/// <summary>
/// Immutable metadata for one SAS XPORT variable, combining both the short
/// descriptor and any auxiliary variable-length label fields that apply.
/// </summary>
public sealed class SasXportColumnMetadata
{
	internal SasXportColumnMetadata(
		int sourceIndex,
		ushort variableNumber,
		SasColumnStorageKind storageKind,
		int offset,
		int storageLength,
		string shortName,
		string longName,
		string effectiveName,
		string shortLabel,
		string effectiveLabel,
		string shortFormat,
		string format,
		int? formatWidth,
		int? formatDecimals,
		string shortInformat,
		string informat,
		int? informatWidth,
		int? informatDecimals,
		ushort rawHashFlags,
		ushort rawJustification,
		ushort rawFill,
		ushort namestrLabelLength,
		ushort longFormatDescriptionLength,
		ushort longInformatDescriptionLength,
		int descriptorLength,
		long descriptorOffset,
		SasXportLabelDefinitionDescription? labelDefinition = null,
		IReadOnlyList<byte>? descriptorSuffixBytes = null)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(sourceIndex);
		ArgumentOutOfRangeException.ThrowIfNegative(offset);
		// Every column occupies at least one byte of the row buffer, so a zero or negative storage
		// length is rejected.
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(storageLength);
		ArgumentNullException.ThrowIfNull(shortName);
		// The short name may be empty but the effective name may not, because it is the name
		// callers use for the column.
		ArgumentException.ThrowIfNullOrEmpty(effectiveName);
		ArgumentOutOfRangeException.ThrowIfNegative(descriptorLength);
		ArgumentOutOfRangeException.ThrowIfNegative(descriptorOffset);

		SourceIndex = sourceIndex;
		VariableNumber = variableNumber;
		StorageKind = storageKind;
		Offset = offset;
		StorageLength = storageLength;
		ShortName = shortName;
		LongName = longName;
		EffectiveName = effectiveName;
		ShortLabel = shortLabel;
		EffectiveLabel = effectiveLabel;
		ShortFormat = shortFormat;
		Format = format;
		FormatWidth = formatWidth;
		FormatDecimals = formatDecimals;
		ShortInformat = shortInformat;
		Informat = informat;
		InformatWidth = informatWidth;
		InformatDecimals = informatDecimals;
		RawHashFlags = rawHashFlags;
		RawJustification = rawJustification;
		RawFill = rawFill;
		NamestrLabelLength = namestrLabelLength;
		LongFormatDescriptionLength = longFormatDescriptionLength;
		LongInformatDescriptionLength = longInformatDescriptionLength;
		DescriptorLength = descriptorLength;
		DescriptorOffset = descriptorOffset;
		LabelDefinition = labelDefinition;
		// A null suffix becomes an empty list, so DescriptorExtensionByteLength is zero rather
		// than throwing; a supplied suffix is copied.
		DescriptorSuffixBytes = Array.AsReadOnly(
			descriptorSuffixBytes?.ToArray() ?? Array.Empty<byte>());
	}

	/// <summary>
	/// Zero-based column position in the member, in file order.
	/// </summary>
	public int SourceIndex { get; }

	/// <summary>
	/// Variable number from the column descriptor.
	/// </summary>
	public ushort VariableNumber { get; }

	/// <summary>
	/// How the field is stored in the row buffer.
	/// </summary>
	public SasColumnStorageKind StorageKind { get; }

	/// <summary>
	/// Byte offset of the field within one row, counted from the start of the row buffer.
	/// </summary>
	public int Offset { get; }
	public int StorageLength { get; }
	public string ShortName { get; }
	public string? LongName { get; }
	public string EffectiveName { get; }
	public string ShortLabel { get; }
	public string? EffectiveLabel { get; }
	public string ShortFormat { get; }
	public string? Format { get; }
	public int? FormatWidth { get; }
	public int? FormatDecimals { get; }
	public string ShortInformat { get; }
	public string? Informat { get; }
	public int? InformatWidth { get; }
	public int? InformatDecimals { get; }

	/// <summary>
	/// The raw hash-function field, retained without interpretation.
	/// </summary>
	public ushort RawHashFlags { get; }

	/// <summary>
	/// The raw justification field, retained without remapping it to a
	/// column justification.
	/// </summary>
	public ushort RawJustification { get; }

	/// <summary>
	/// The raw fill field, retained as read.
	/// </summary>
	public ushort RawFill { get; }

	/// <summary>
	/// The uninterpreted NAMESTR label-length field.
	/// </summary>
	public ushort NamestrLabelLength { get; }

	public ushort LongFormatDescriptionLength { get; }
	public ushort LongInformatDescriptionLength { get; }

	/// <summary>
	/// Physical byte length of this column's complete descriptor.
	/// </summary>
	public int DescriptorLength { get; }

	/// <summary>
	/// Absolute starting offset of this column's physical descriptor.
	/// </summary>
	public long DescriptorOffset { get; }

	/// <summary>
	/// Complete V8 varying-label field associated with this descriptor, or
	/// <see langword="null"/> when there is none.
	/// </summary>
	public SasXportLabelDefinitionDescription? LabelDefinition { get; }

	public IReadOnlyList<byte> DescriptorSuffixBytes { get; }

	/// <summary>
	/// Equals the number of descriptor bytes kept beyond the fixed fields, for example 0 when no
	/// suffix was passed.
	/// </summary>
	public int DescriptorExtensionByteLength {
		get => DescriptorSuffixBytes.Count;
	}
}

/// <summary>
/// File-level metadata from the library header and creation/modification
/// timestamps. Per-member producer metadata is exposed by
/// <see cref="SasXportMemberMetadata"/>.
/// </summary>
public sealed class SasXportFileMetadata
{
	internal SasXportFileMetadata(
		SasXportVersion version,
		string encoding,
		CharacterOutput characterMode,
		int twoDigitYearWindowStart,
		int recordLength,
		long recordCount,
		long fileLength,
		string? productIdentifier1,
		string? productIdentifier2,
		string? libraryName,
		string? creatorRelease,
		string? creatorOperatingSystem,
		SasXportHeaderDescription libraryHeader,
		SasXportTimestampDescription created,
		SasXportTimestampDescription modified)
	{
		// Undefined enum values are refused so code branching on Version never meets an unnamed
		// value.
		if (!Enum.IsDefined(version))
			throw new ArgumentOutOfRangeException(nameof(version));
		ArgumentException.ThrowIfNullOrEmpty(encoding);
		// Record length must be positive, while a record count of zero is allowed.
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(recordLength);
		ArgumentOutOfRangeException.ThrowIfNegative(recordCount);
		ArgumentOutOfRangeException.ThrowIfNegative(fileLength);

		Version = version;
		Encoding = encoding;
		CharacterOutput = characterMode;
		TwoDigitYearWindowStart = twoDigitYearWindowStart;
		RecordLength = recordLength;
		RecordCount = recordCount;
		FileLength = fileLength;
		ProductIdentifier1 = productIdentifier1;
		ProductIdentifier2 = productIdentifier2;
		LibraryName = libraryName;
		CreatorRelease = creatorRelease;
		CreatorOperatingSystem = creatorOperatingSystem;
		// The header and both timestamps are required; the product, library and creator strings
		// may be null when absent.
		LibraryHeader = libraryHeader
			?? throw new ArgumentNullException(nameof(libraryHeader));
		Created = created
			?? throw new ArgumentNullException(nameof(created));
		Modified = modified
			?? throw new ArgumentNullException(nameof(modified));
	}

	/// <summary>
	/// XPORT stream generation.
	/// </summary>
	public SasXportVersion Version { get; }

	/// <summary>
	/// Encoding used to decode text fields.
	/// </summary>
	public string Encoding { get; }

	/// <summary>
	/// How the reader emitted decoded text.
	/// </summary>
	public CharacterOutput CharacterOutput { get; }

	/// <summary>
	/// First year of the window used to expand two-digit years.
	/// </summary>
	public int TwoDigitYearWindowStart { get; }

	public int RecordLength { get; }

	public long RecordCount { get; }

	/// <summary>
	/// Total physical stream length in bytes.
	/// </summary>
	public long FileLength { get; }

	public string? ProductIdentifier1 { get; }
	public string? ProductIdentifier2 { get; }
	public string? LibraryName { get; }
	public string? CreatorRelease { get; }
	public string? CreatorOperatingSystem { get; }

	/// <summary>
	/// Physical library header containing the numeric fields exposed by
	/// <see cref="SasXportHeaderDescription.NumericFields"/>.
	/// </summary>
	public SasXportHeaderDescription LibraryHeader { get; }

	public SasXportTimestampDescription Created { get; }
	public SasXportTimestampDescription Modified { get; }
}

/// <summary>
/// Immutable metadata for one XPORT member. Version 5 and Version 8
/// differences are represented explicitly rather than approximated.
/// </summary>
public sealed class SasXportMemberMetadata
{
	internal SasXportMemberMetadata(
		int memberIndex,
		long startOffset,
		long endOffset,
		string? productIdentifier,
		string shortName,
		string? longName,
		string effectiveName,
		string? memberType,
		string? dataSetType,
		string? creatorRelease,
		string? creatorOperatingSystem,
		SasXportTimestampDescription created,
		SasXportTimestampDescription modified,
		string? label,
		SasXportHeaderDescription memberHeader,
		SasXportHeaderDescription descriptorHeader,
		SasXportHeaderDescription namestrHeader,
		SasXportHeaderDescription observationHeader,
		int descriptorLength,
		int descriptorPaddingByteCount,
		int rowWidth,
		int sequentialStorageWidth,
		long observationHeaderOffset,
		long observationDataOffset,
		long observationRegionByteCount,
		SasXportRowCountEvidence rowCount,
		SasXportLabelSectionKind labelSectionKind,
		int labelDefinitionCount,
		IReadOnlyList<SasXportLabelDefinitionDescription> labelDefinitions,
		IReadOnlyList<SasXportColumnMetadata> columns)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(memberIndex);
		ArgumentOutOfRangeException.ThrowIfNegative(startOffset);
		// An end equal to the start is allowed, but an end before the start would give a negative
		// member length.
		if (endOffset < startOffset)
			throw new ArgumentOutOfRangeException(nameof(endOffset));
		ArgumentNullException.ThrowIfNull(shortName);
		ArgumentException.ThrowIfNullOrEmpty(effectiveName);
		// All sizes and offsets are only checked to be non-negative; their consistency with each
		// other and with the row-count evidence is not checked here.
		ArgumentOutOfRangeException.ThrowIfNegative(descriptorLength);
		ArgumentOutOfRangeException.ThrowIfNegative(descriptorPaddingByteCount);
		ArgumentOutOfRangeException.ThrowIfNegative(rowWidth);
		ArgumentOutOfRangeException.ThrowIfNegative(sequentialStorageWidth);
		ArgumentOutOfRangeException.ThrowIfNegative(observationHeaderOffset);
		ArgumentOutOfRangeException.ThrowIfNegative(observationDataOffset);
		ArgumentOutOfRangeException.ThrowIfNegative(
			observationRegionByteCount);
		// The count is stored as given and is not compared with the number of definitions passed.
		ArgumentOutOfRangeException.ThrowIfNegative(labelDefinitionCount);

		MemberIndex = memberIndex;
		StartOffset = startOffset;
		EndOffset = endOffset;
		ProductIdentifier = productIdentifier;
		ShortName = shortName;
		LongName = longName;
		EffectiveName = effectiveName;
		MemberType = memberType;
		DataSetType = dataSetType;
		CreatorRelease = creatorRelease;
		CreatorOperatingSystem = creatorOperatingSystem;
		Created = created
			?? throw new ArgumentNullException(nameof(created));
		Modified = modified
			?? throw new ArgumentNullException(nameof(modified));
		Label = label;
		MemberHeader = memberHeader
			?? throw new ArgumentNullException(nameof(memberHeader));
		DescriptorHeader = descriptorHeader
			?? throw new ArgumentNullException(nameof(descriptorHeader));
		NamestrHeader = namestrHeader
			?? throw new ArgumentNullException(nameof(namestrHeader));
		ObservationHeader = observationHeader
			?? throw new ArgumentNullException(nameof(observationHeader));
		DescriptorLength = descriptorLength;
		DescriptorPaddingByteCount = descriptorPaddingByteCount;
		RowWidth = rowWidth;
		SequentialStorageWidth = sequentialStorageWidth;
		ObservationHeaderOffset = observationHeaderOffset;
		ObservationDataOffset = observationDataOffset;
		ObservationRegionByteCount = observationRegionByteCount;
		RowCount = rowCount
			?? throw new ArgumentNullException(nameof(rowCount));
		LabelSectionKind = labelSectionKind;
		LabelDefinitionCount = labelDefinitionCount;
		// Both lists are copied through XportModelCollections.Copy, which receives the parameter
		// name so it can report that argument.
		LabelDefinitions = XportModelCollections.Copy(
			labelDefinitions,
			nameof(labelDefinitions));
		Columns = XportModelCollections.Copy(
			columns,
			nameof(columns));
	}

	/// <summary>
	/// Zero-based position of this member in the physical stream.
	/// </summary>
	public int MemberIndex { get; }

	/// <summary>
	/// Absolute start offset of this member in the source stream.
	/// </summary>
	public long StartOffset { get; }

	/// <summary>
	/// Exclusive absolute end offset after the member's final physical block.
	/// </summary>
	public long EndOffset { get; }

	public string? ProductIdentifier { get; }
	public string ShortName { get; }
	public string? LongName { get; }

	/// <summary>
	/// The long member name where present, otherwise the eight-character
	/// short name. Never empty.
	/// </summary>
	public string EffectiveName { get; }

	public string? MemberType { get; }
	public string? DataSetType { get; }
	public string? CreatorRelease { get; }
	public string? CreatorOperatingSystem { get; }
	public SasXportTimestampDescription Created { get; }
	public SasXportTimestampDescription Modified { get; }
	public string? Label { get; }

	public SasXportHeaderDescription MemberHeader { get; }
	public SasXportHeaderDescription DescriptorHeader { get; }
	public SasXportHeaderDescription NamestrHeader { get; }
	public SasXportHeaderDescription ObservationHeader { get; }

	/// <summary>
	/// Numeric fields from the member header.
	/// </summary>
	public SasXportHeaderNumericFields MemberHeaderFields {
		// These shortcuts read the stored header objects, so they always agree with MemberHeader
		// and the other headers.
		get => MemberHeader.NumericFields;
	}

	/// <summary>
	/// Numeric fields from the descriptor header.
	/// </summary>
	public SasXportHeaderNumericFields DescriptorHeaderFields {
		get => DescriptorHeader.NumericFields;
	}

	/// <summary>
	/// Numeric fields from the column-descriptor header.
	/// </summary>
	public SasXportHeaderNumericFields NamestrHeaderFields {
		get => NamestrHeader.NumericFields;
	}

	/// <summary>
	/// Numeric fields from the observation header.
	/// </summary>
	public SasXportHeaderNumericFields ObservationHeaderFields {
		get => ObservationHeader.NumericFields;
	}

	public int DescriptorLength { get; }
	public int DescriptorPaddingByteCount { get; }

	/// <summary>
	/// The byte width of one observation as declared by the member's columns.
	/// </summary>
	public int RowWidth { get; }

	/// <summary>
	/// Stored separately from RowWidth and not compared with it here.
	/// </summary>
	public int SequentialStorageWidth { get; }

	/// <summary>
	/// Absolute offset of the observation header.
	/// </summary>
	public long ObservationHeaderOffset { get; }

	/// <summary>
	/// First physical row-data byte immediately after the observation header.
	/// </summary>
	public long ObservationDataOffset { get; }

	/// <summary>
	/// Physical length of the observation region in bytes.
	/// </summary>
	public long ObservationRegionByteCount { get; }

	/// <summary>
	/// Row-count evidence, size compatibility, and the selected count.
	/// Ambiguous evidence is reported rather than collapsed.
	/// </summary>
	public SasXportRowCountEvidence RowCount { get; }

	public SasXportLabelSectionKind LabelSectionKind { get; }

	public int LabelDefinitionCount { get; }

	/// <summary>
	/// All label/format/informat records in file order.
	/// </summary>
	public IReadOnlyList<SasXportLabelDefinitionDescription> LabelDefinitions { get; }
	/// <summary>
	/// Columns in the order they were passed, which the column SourceIndex values describe as file
	/// order.
	/// </summary>
	public IReadOnlyList<SasXportColumnMetadata> Columns { get; }
}
