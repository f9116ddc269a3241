/*
 * Turns a possibly compressed R serialization (RDS or RData) into per-mode data-frame descriptions
 * without running any R code. OpenAsync must run first. It decompresses to a budgeted temporary
 * file when needed and parses every object into the shared RIndex. It then finds list objects
 * classed data.frame or tbl_df, sizes them, plans their columns once for each of five
 * interpretations, checks grouping attributes and fills Descriptions. Planning recurses through
 * PlanAsync, ListPlanAsync, AltRepAsync and SemanticsAsync, which share the attribute cache, an
 * active set that limits cycles and depth, and the Charge metadata budget.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Owns one opened R file: its options, the temporary-space budget, the original and possibly
/// decompressed source, and every cache built while interpreting it. Only NameIndexes guards its
/// state with a lock; the other members change caches without synchronization.
/// </summary>
internal sealed class RDataset : IDisposable
{
  internal readonly RReaderOptions Options;
  internal readonly WriterTemporaryBudget Budget;
  /// <summary>
  /// The caller's source, kept after Source is swapped for the decompressed copy so Dispose can
  /// release it and file descriptions can report its length.
  /// </summary>
  private readonly ISasDataSource _original;
  /// <summary>
  /// Temporary file holding the decompressed stream; stays null for uncompressed input.
  /// </summary>
  private WriterTemporaryFile? _expanded;
  /// <summary>
  /// Set by OpenAsync; None means Source still is the original input.
  /// </summary>
  internal RCompression Compression;
  /// <summary>
  /// Index id of the parsed root object; for RData it heads the workspace binding pairlist,
  /// otherwise it is the single payload.
  /// </summary>
  internal long Root;
  /// <summary>
  /// Running total that Charge checks against MaximumMetadataBytes; it starts at the index cache
  /// size.
  /// </summary>
  private long _metadataBytes;
  /// <summary>
  /// Makes sure the Latin-1 fallback diagnostic is added at most once per dataset.
  /// </summary>
  private bool _fallbackReported;

  internal RDataset( ISasDataSource source, RReaderOptions options )
  {
    Options = options;
    _original = Source = source;
    // Rejects limits the reader cannot work with before anything is allocated. It needs at least
    // 64 KiB of metadata and 1 MiB of working memory, positive temporary and decompression
    // budgets, and depth, node and reference limits of at least one. It also needs a nonnegative
    // vector length, a per-value limit between 1 byte and the working limit, and defined enum
    // values.
    if ( options.MaximumMetadataBytes < 65536
      || options.MaximumWorkingBytes < 1 << 20
      || options.MaximumTemporaryBytes <= 0
      || options.MaximumDecompressedBytes <= 0
      || options.MaximumDepth < 1
      || options.MaximumNodes < 1
      || options.MaximumReferences < 1
      || options.MaximumVectorLength < 0
      || options.MaximumValueBytes < 1
      || options.MaximumValueBytes > options.MaximumWorkingBytes
      || !Enum.IsDefined( options.CharacterOutput )
      || options.NativeByteOrder.HasValue && !Enum.IsDefined( options.NativeByteOrder.Value ) )
      throw new ArgumentOutOfRangeException( nameof( options ), "Invalid R reader resource limits or character mode." );
    // The decompressed copy and the index both receive this budget, so they draw from one
    // temporary-byte limit.
    Budget = new( options.MaximumTemporaryBytes );
    Index = new( options, Budget );
    // Metadata accounting starts with the index cache, so Charge counts that cache against
    // MaximumMetadataBytes.
    _metadataBytes = Index.CacheBytes;
  }

  internal RIndex Index { get; }
  internal ISasDataSource Source { get; private set; }
  internal RParser? Parser { get; private set; }
  /// <summary>
  /// Identity object stamped into every payload reference and frame metadata created here, tying
  /// them to this dataset instance.
  /// </summary>
  internal readonly object Origin = new();
  /// <summary>
  /// Compact-sequence ALTREP state keyed by node stream offset and filled by AltRepAsync, so
  /// Sequence throws KeyNotFoundException for a node that was never planned as a sequence.
  /// </summary>
  private readonly Dictionary<long, RCompactSequence> _sequences = new();
  internal RCompactSequence Sequence( RNode node ) => _sequences[ node.Offset ];
  /// <summary>
  /// Frames are kept in ascending index id order; FrameIndexes maps a frame's object id to its
  /// position in this list.
  /// </summary>
  internal readonly List<RFrame> Frames = [ ];
  internal readonly List<RDiagnostic> Diagnostics = [ ];
  internal readonly Dictionary<long, int> FrameIndexes = [ ];
  /// <summary>
  /// One file description per interpretation mode, indexed by the mode's integer value 0 to 4 and
  /// filled at the end of OpenAsync.
  /// </summary>
  internal readonly RFileDescription?[] Descriptions = new RFileDescription?[ 5 ];
  /// <summary>
  /// Attribute cache keyed by resolved object id; only attribute sets with at least one described
  /// pair are stored.
  /// </summary>
  private readonly Dictionary<long, RAttributes> _attributes = [ ];
  /// <summary>
  /// Maps a factor level vector id to the id of the first level vector with identical contents,
  /// which TypeKeyAsync uses as its identity.
  /// </summary>
  private readonly Dictionary<long, long> _levelIdentities = [ ];
  /// <summary>
  /// Level vectors bucketed by (length, content hash), so LevelIdentityAsync compares bytes only
  /// inside a matching bucket.
  /// </summary>
  private readonly Dictionary<(long Count, int Hash), List<long>> _levelCandidates = [ ];
  private readonly object _nameIndexGate = new();

  // Create a name lookup once for columns that remain valid for its whole lifetime.
  internal Dictionary<string,int> NameIndexes( RFrame frame, RColumnPlan[] columns )
  {
    // Lock-free fast path; this Volatile read pairs with the Volatile write below, so a reader
    // sees only a fully built dictionary.
    var existing = Volatile.Read( ref frame.NameIndexes );
    if ( existing is not null )
      return existing;
    lock ( _nameIndexGate )
    {
      // Checked again under the lock because another thread may have published the dictionary
      // between the fast path and taking the gate.
      if ( frame.NameIndexes is not null )
        return frame.NameIndexes;
      Charge( 64 + columns.Length * 48L );
      Dictionary<string,int> indexes = new( columns.Length, StringComparer.Ordinal );
      for ( var column = 0; column < columns.Length; column++ )
      {
        var current = columns[ column ];
        // Unresolved names are skipped. A repeated name is set to -1 rather than removed, so a
        // third occurrence cannot add it back as unique. For example, columns a, b, a give {a: -1,
        // b: 1}.
        if ( current.NameResolved && !indexes.TryAdd( current.Name, column ) )
          indexes[ current.Name ] = -1; // Ambiguous names must not hide later unique names.
      }
      Volatile.Write( ref frame.NameIndexes, indexes );
      return indexes;
    }
  }

  /// <summary>
  /// Adds an estimated metadata size. The checked sum throws OverflowException on long overflow,
  /// and going past MaximumMetadataBytes throws InvalidDataException without recording the charge.
  /// The parser receives this method too, so parsing and interpretation share one budget.
  /// </summary>
  internal void Charge( long bytes )
  {
    var total = checked( _metadataBytes + bytes );
    if ( total > Options.MaximumMetadataBytes )
      throw new InvalidDataException( "R metadata exceeds MaximumMetadataBytes." );
    _metadataBytes = total;
  }

  /// <summary>
  /// Describes an object's serialized extent: the stream offset where its node starts and a byte
  /// length of End minus Offset, stamped with Origin.
  /// </summary>
  internal RPayloadReference Payload( long id )
  {
    var value = Index.Get( id );
    return new( Origin, value.Offset, value.End - value.Offset );
  }

  /// <summary>
  /// Must be called once before any description is used. It fills Index, Frames, Diagnostics and
  /// Descriptions in a fixed order, because each later pass reads what earlier passes cached.
  /// </summary>
  internal async ValueTask OpenAsync( IProgress<RProgress>? progress, CancellationToken token )
  {
    Compression = await RCompressionSource.IdentifyAsync( Source, token ).ConfigureAwait( false );
    // Compressed input is expanded into a budgeted temporary file, and every later read, including
    // the header copy, uses that decompressed stream.
    if ( Compression is not RCompression.None )
    {
      _expanded = new( Options.TemporaryDirectory, Budget );
      await RCompressionSource.DecompressAsync( Source, _expanded.Stream, Compression, Options, progress, token ).ConfigureAwait( false );
      Source = new SasStreamDataSource( _expanded.Stream );
    }

    long root;
    // The input wrapper lives only while parsing; interpretation reads payloads through an
    // RAccessor created afterwards.
    using ( var input = new RInput( Source ) )
    {
      Parser = new( Options, input, Index, progress, Charge );
      root = await Parser.ParseAsync( token ).ConfigureAwait( false );
      Root = root;
    }

    // R named encodings are IANA labels supported by .NET Core; Latin-1 remains
    // the only runtime fallback when this is unavailable.
    Encoding.RegisterProvider( CodePagesEncodingProvider.Instance );
    // A caller-supplied encoding wins and is rebuilt with throwing fallbacks. Otherwise the file's
    // declared encoding name is tried, and if .NET cannot resolve it the Latin-1 default in
    // FallbackEncoding stays in place.
    if ( Options.UnmarkedTextEncoding is { } unmarked )
      FallbackEncoding = Strict( unmarked );
    else if ( !string.IsNullOrWhiteSpace( Parser.EncodingName ) )
    {
      try { FallbackEncoding = Encoding.GetEncoding( Parser.EncodingName, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback ); }
      catch ( ArgumentException )
      {
        Diagnostics.Add( new( "UnusableNativeEncoding", "The native encoding declaration is preserved; unmarked text uses the Latin-1 policy." ) );
      }
    }
    // The accessor is disposed in the finally block, so it is valid only during this
    // interpretation.
    RAccessor accessor = new( this );
    RProgressReporter? reporting = null;
    try
    {
      progress?.Report( new( RProgressPhase.Interpreting, 0, Index.Count ) );
      reporting = progress is null ? null : new( progress, RProgressPhase.Interpreting, Index.Count );
      // Workspace bindings map each bound value's object id to its symbol name. They are empty
      // unless the format is RData, and they decide which frames get the Binding role.
      var bindings = await WorkspaceAsync( accessor, token ).ConfigureAwait( false );

      // Architectural risks: an unbounded BCODE graph, cyclic attributes, and
      // unverified ALTREP metadata. Discover frames in one bounded pass.
      for ( long id = 0; id < Index.Count; id++ )
      {
        // Cancellation and progress are checked once every 1024 ids to keep the full index scan
        // cheap.
        if ( ( id & 0x3ff ) == 0 )
        {
          token.ThrowIfCancellationRequested();
          reporting?.Update( id );
        }
        var node = Index.Get( id );
        // Only type 19 objects, the vector lists that PlanAsync also treats as lists, that carry
        // an attribute link can be data frames.
        if ( node.Type != 19 || node.Attributes < 0 )
          continue;
        var attributes = await AttributesAsync( id, accessor, token ).ConfigureAwait( false );
        // Either class qualifies a frame; tbl_df without data.frame is accepted but flagged below.
        if ( !attributes.Classes.Contains( "data.frame", StringComparer.Ordinal )
          && !attributes.Classes.Contains( "tbl_df", StringComparer.Ordinal ) )
          continue;
        Charge( 512 );
        // The first role is RdsPayload for the root of an RDS file, Binding for a workspace value
        // and Nested otherwise; the parent pass below may overwrite it.
        RFrame frame = new()
        {
          Id = id,
          Attributes = attributes,
          Path = PathFor( id ),
          Role = id == Root && Parser!.Format is RFileFormat.Rds ? RFrameRole.RdsPayload
            : bindings.ContainsKey( id ) ? RFrameRole.Binding : RFrameRole.Nested,
        };
        // Binding receives the workspace name, or stays null when the frame is not bound.
        bindings.TryGetValue( id, out frame.Binding );
        if ( attributes.Classes.Contains( "tbl_df", StringComparer.Ordinal )
          && !attributes.Classes.Contains( "data.frame", StringComparer.Ordinal ) )
          frame.Diagnostics.Add( new( "IncompleteTibbleClass", "The tbl_df class is present without data.frame; table geometry is validated independently.", node.Offset ) );
        FrameIndexes.Add( id, Frames.Count );
        Frames.Add( frame );
      }

      // Second pass: link each frame to its nearest enclosing frame and compute row counts. Every
      // frame must already be in FrameIndexes so nested lookups succeed.
      for ( var index = 0; index < Frames.Count; index++ )
      {
        var frame = Frames[ index ];
        var cursor = Index.Get( frame.Id ).Parent;
        var detached = false;
        // Walks ancestors for at most MaximumDepth + 1 steps. If an ancestor visited before the
        // enclosing frame hangs from its own parent by an attribute link (negative ParentSlot),
        // the role becomes ListMember, otherwise Nested. A frame with no enclosing frame keeps its
        // first role.
        for ( var depth = 0; cursor >= 0 && depth <= Options.MaximumDepth; depth++ )
        {
          if ( FrameIndexes.TryGetValue( cursor, out var parent ) )
          {
            frame.Parent = parent;
            frame.Role = detached ? RFrameRole.ListMember : RFrameRole.Nested;
            break;
          }
          var node = Index.Get( cursor );
          detached |= node.ParentSlot < 0;
          cursor = node.Parent;
        }
        // Each frame starts with a fresh active set; frames already sized while being reached as
        // nested columns return at once.
        await FrameSizeAsync( frame, accessor, [ ], token ).ConfigureAwait( false );
      }

      // Column planning runs only after every frame has a row count, because each column's size is
      // compared with it.
      for ( var index = 0; index < Frames.Count; index++ )
      {
        var frame = Frames[ index ];
        // All five interpretations are planned and cached in frame.Columns by mode index.
        for ( var mode = 0; mode < 5; mode++ )
          frame.Columns[ mode ] = await FrameColumnsAsync( frame, (RInterpretation)mode, accessor, [ ], token ).ConfigureAwait( false );
        // Grouping runs after this frame's columns exist; it may reset a key frame's role to
        // Grouping.
        await GroupingAsync( frame, accessor, token ).ConfigureAwait( false );
      }

      // The header bytes are copied from the start of Source, which is the decompressed stream for
      // compressed input; a header length above int.MaxValue throws OverflowException.
      var header = new byte[ checked( (int)Parser.HeaderLength ) ];
      await Source.ReadExactlyAsync( 0, header, token ).ConfigureAwait( false );
      // The charge assumes at least one description, matching the root fallback below.
      Charge( Math.Max( 1, bindings.Count ) * 256L );
      var bindingDescriptions = new List<RObjectDescription>( Math.Max( 1, bindings.Count ) );
      foreach ( var (id, name) in bindings )
      {
        var node = Index.Get( id );
        bindingDescriptions.Add( new( id, node.Type, node.Flags, PathFor( id ), name, Payload( id ),
          node.Type == 255 ? node.Reference : null ) );
      }
      // RDS files and empty workspaces get one description for the root object instead.
      if ( bindingDescriptions.Count == 0 )
      {
        var node = Index.Get( Root );
        bindingDescriptions.Add( new( Root, node.Type, node.Flags, "$root", null,
          Payload( Root ), node.Type == 255 ? node.Reference : null ) );
      }
      // Each mode gets its own file description and frame metadata, built from that mode's cached
      // column plans.
      for ( var mode = 0; mode < 5; mode++ )
      {
        var descriptions = new DataFrameDescription[ Frames.Count ];
        for ( var index = 0; index < Frames.Count; index++ )
        {
          var frame = Frames[ index ];
          // Modes are distinct metadata graphs; never discard native, factor,
          // temporal, or raw column payload references.
          var columns = frame.Columns[ mode ];
          Charge( 512 + columns.Length * 400L );
          var columnDescriptions = new DataFrameColumnDescription[ columns.Length ];
          for ( var column = 0; column < columns.Length; column++ )
          {
            var value = columns[ column ];
            // Column metadata carries the column's classes, attribute descriptions, payload
            // reference, issue and whether its name was decoded.
            RColumnMetadata columnMetadata = new( value.Id, value.Attributes.Classes,
              value.Attributes.Descriptions, Payload( value.Id ), value.Issue, value.NameResolved );
            columnDescriptions[ column ] = new( column, value.Name, value.Type,
              Parser.Format is RFileFormat.RData ? DataFrameSourceFormat.RData : DataFrameSourceFormat.Rds,
              columnMetadata );
          }
          // Each grouping plan is described with a payload reference to the attribute value it
          // came from.
          var groupDescriptions = frame.Groups.Select( group => new RGroupingDescription(
            group.Layout, group.Count, group.Base, group.Drop, group.Rowwise, group.Issue,
            Payload( group.Source ) ) ).ToArray();
          // Row names are described only when the frame had a row.names attribute; otherwise
          // RowNames stays negative and null is passed.
          RFrameMetadata metadata = new( Origin, Parser.Format, index, frame.Id, frame.Path, frame.Binding,
            frame.Role, frame.Parent, (RInterpretation)mode,
            frame.Attributes.Classes, frame.Attributes.Descriptions, frame.RowNames < 0 ? null : Payload( frame.RowNames ),
            frame.RowNameKind, groupDescriptions, frame.Diagnostics );
          // The same description is kept on the frame for this mode and placed in this mode's
          // array.
          descriptions[ index ] = frame.Metadata[ mode ] = new( frame.Rows, columnDescriptions, metadata );
        }
        // Both the original and the decompressed lengths are reported; they are equal when
        // Compression is None, because Source was never replaced.
        Descriptions[ mode ] = new( Parser.Format, Parser.Version, Parser.Representation, Compression,
          Parser.Writer, Parser.Minimum, header, Parser.EncodingName, _original.Length, Source.Length,
          descriptions, bindingDescriptions, Diagnostics, Index.Count, Root, Parser.RootFlagsOffset );
      }
      progress?.Report( new( RProgressPhase.Interpreting, Index.Count, Index.Count ) );
      token.ThrowIfCancellationRequested();
    }
    finally { accessor.Dispose(); }
  }
  /// <summary>
  /// UTF-8 without a byte-order mark that throws on invalid bytes instead of substituting
  /// replacement characters.
  /// </summary>
  private static readonly Encoding Utf8 = new UTF8Encoding( false, true );
  /// <summary>
  /// Code page 20127 is US-ASCII; the exception fallbacks make any byte above 0x7F fail.
  /// </summary>
  private static readonly Encoding Ascii = Encoding.GetEncoding( 20127, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback );
  /// <summary>
  /// Rebuilds an encoding by its code page with throwing fallbacks, so undecodable text is never
  /// hidden by replacement characters.
  /// </summary>
  private static Encoding Strict( Encoding encoding ) => Encoding.GetEncoding( encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback );
  /// <summary>
  /// Reports Length as the child count only for the listed node types; every other type reports
  /// zero children.
  /// </summary>
  internal static long ChildCount( RNode node ) => node.Type is 1 or 2 or 3 or 4 or 5 or 6 or 16 or 17
    or 19 or 20 or 21 or 22 or 238 or (>= 247 and <= 249) ? node.Length : 0;

  /// <summary>
  /// Builds a standalone description for any indexed object. It adds the parent and attribute ids
  /// (null when negative), stored length and child count, and reference nodes (type 255) also carry
  /// their target.
  /// </summary>
  internal RObjectDescription ObjectDescription( long id )
  {
    var value = Index.Get( id );
    return new( id, value.Type, value.Flags, PathFor( id ), null, Payload( id ),
      value.Type == 255 ? value.Reference : null )
    {
      ParentObjectIndex = value.Parent < 0 ? null : value.Parent,
      AttributeObjectIndex = value.Attributes < 0 ? null : value.Attributes,
      StoredLength = value.Length,
      ChildCount = ChildCount( value ),
    };
  }
  /// <summary>
  /// Chooses a decoder from the encoding bits in Flags shifted right by 12. Bit 2 (bytes), or bits
  /// 8 and 4 together, are rejected. Bit 8 selects strict UTF-8, 4 Latin-1 and 0x40 ASCII; anything
  /// else uses FallbackEncoding. For example, flags 0x8000 give 8 and UTF-8, while 0x6000 give 6
  /// and throw.
  /// </summary>
  internal Encoding TextEncoding( RNode text )
  {
    var encoding = text.Flags >> 12;
    if ( ( encoding & 2 ) != 0 )
      throw new NotSupportedException( "An R bytes-marked string needs Binary character output." );
    if ( ( encoding & 8 ) != 0 && ( encoding & 4 ) != 0 )
      throw new NotSupportedException( "Conflicting R UTF-8 and Latin-1 character declarations require Binary output." );
    if ( ( encoding & 8 ) != 0 )
      return Utf8;
    if ( ( encoding & 4 ) != 0 )
      return Encoding.Latin1;
    if ( ( encoding & 0x40 ) != 0 )
      return Ascii;
    // The Latin-1 policy diagnostic is added once, and only when neither a caller encoding nor a
    // declared file encoding exists; an unusable declaration was already reported by OpenAsync.
    if ( !_fallbackReported && Options.UnmarkedTextEncoding is null && string.IsNullOrEmpty( Parser!.EncodingName ) )
    {
      _fallbackReported = true;
      Diagnostics.Add( new( "UnmarkedTextPolicy", "Unmarked R text uses Latin-1 because no caller encoding or usable V3 declaration is available." ) );
    }
    return FallbackEncoding;
  }
  /// <summary>
  /// Default used until OpenAsync replaces it with a caller or declared encoding.
  /// </summary>
  internal Encoding FallbackEncoding = Encoding.Latin1;

  /// <summary>
  /// Reads an object's attribute pairlist into names, value ids and descriptions. Each link must be
  /// a type 2 pair visited once, so a cycle or another node type stops the walk with an Issue while
  /// keeping pairs already read. A repeated name keeps its first value and is listed in Conflicts.
  /// </summary>
  internal async ValueTask<RAttributes> AttributesAsync( long id, RAccessor accessor, CancellationToken token )
  {
    id = Index.Resolve( id );
    if ( _attributes.TryGetValue( id, out var cached ) )
      return cached;
    RNode value = Index.Get( id );
    // No attribute link, or a link to a terminator (type 0 or 254), returns the shared empty set
    // without caching.
    if ( value.Attributes < 0 || Index.Get( Index.Resolve( value.Attributes ) ).Type is 0 or 254 )
      return RAttributes.Empty;
    RAttributes attributes = new();
    if ( value.Attributes >= 0 )
    {
      HashSet<long> seen = [ ];
      var cursor = value.Attributes;
      while ( cursor >= 0 )
      {
        cursor = Index.Resolve( cursor );
        var pair = Index.Get( cursor );
        if ( pair.Type is 0 or 254 )
          break;
        if ( pair.Type != 2 || !seen.Add( cursor ) )
        {
          attributes.Issue = "R attributes are not an acyclic tagged pairlist.";
          break;
        }
        // Edge 0 is the tag symbol, edge 1 the attribute value and edge 2 the next pair.
        var tag = Index.Edge( pair.Children, 0 );
        var value2 = Index.Edge( pair.Children, 1 );
        string? name = tag >= 0 ? await SymbolAsync( tag, accessor, token ).ConfigureAwait( false ) : null;
        attributes.Descriptions.Add( new( name, Payload( value2 ) ) );
        Charge( 160 + ( name?.Length ?? 0 ) * 2L );
        // Untagged pairs are described but cannot be looked up by name.
        if ( name is not null && !attributes.Values.TryAdd( name, value2 ) )
          attributes.Conflicts.Add( name );
        cursor = Index.Edge( pair.Children, 2 );
      }
    }
    // Only the class attribute is decoded here; a decode failure becomes an Issue instead of
    // ending the scan.
    if ( attributes.Values.TryGetValue( "class", out var classes ) )
    {
      try { attributes.Classes = await StringsAsync( classes, accessor, token ).ConfigureAwait( false ); }
      catch ( Exception e ) when ( e is NotSupportedException or DecoderFallbackException or InvalidDataException )
      { attributes.Issue = "The R class attribute cannot be interpreted: " + e.Message; }
    }
    // Sets with no described pair, such as one whose first link was not a pair, are not cached and
    // are rebuilt on each call.
    if ( attributes.Descriptions.Count != 0 )
    {
      Charge( 128 );
      _attributes.Add( id, attributes );
    }
    return attributes;
  }

  /// <summary>
  /// Returns the text stored as a symbol's first child, or null when the resolved node is not type
  /// 1.
  /// </summary>
  internal async ValueTask<string?> SymbolAsync( long id, RAccessor accessor, CancellationToken token )
  {
    id = Index.Resolve( id );
    var symbol = Index.Get( id );
    return symbol.Type != 1 ? null
      : await accessor.TextAsync( Index.Edge( symbol.Children, 0 ), token ).ConfigureAwait( false );
  }

  /// <summary>
  /// Decodes a type 16 character vector whose length fits int and whose estimate of 16 bytes per
  /// element fits MaximumMetadataBytes. Anything else, or an NA element, throws
  /// NotSupportedException. Each element is charged at twice its UTF-16 length plus 24 bytes.
  /// </summary>
  internal async ValueTask<string[]> StringsAsync( long id, RAccessor accessor, CancellationToken token )
  {
    var node = Index.Get( Index.Resolve( id ) );
    if ( node.Type != 16 || node.Length > int.MaxValue || node.Length * 16 > Options.MaximumMetadataBytes )
      throw new NotSupportedException( "R string metadata has an unresolved type or exceeds its budget." );
    Charge( node.Length * 8 + 24 );
    var strings = new string[ (int)node.Length ];
    for ( var index = 0; index < strings.Length; index++ )
    {
      strings[ index ] = await accessor.TextAsync( Index.Edge( node.Children, index ), token ).ConfigureAwait( false )
        ?? throw new NotSupportedException( "R metadata contains an NA name." );
      Charge( strings[ index ].Length * 2 + 24 );
    }
    return strings;
  }

  /// <summary>
  /// For RData only, walks the root pairlist to its terminator and maps each pair's value id to its
  /// tag name, null when untagged. A non-pair node or a revisited pair ends the walk with an
  /// UnresolvedWorkspace diagnostic and keeps the bindings already found.
  /// </summary>
  private async ValueTask<Dictionary<long, string?>> WorkspaceAsync( RAccessor accessor, CancellationToken token )
  {
    Dictionary<long, string?> bindings = [ ];
    if ( Parser!.Format is not RFileFormat.RData )
      return bindings;
    long cursor = Root;
    HashSet<long> seen = [ ];
    while ( true )
    {
      cursor = Index.Resolve( cursor );
      var node = Index.Get( cursor );
      if ( node.Type is 0 or 254 )
        break;
      if ( node.Type != 2 || !seen.Add( cursor ) )
      {
        Diagnostics.Add( new( "UnresolvedWorkspace", "The workspace root is not an acyclic binding pairlist.", node.Offset ) );
        break;
      }
      var tag = Index.Edge( node.Children, 0 );
      var binding = tag >= 0 ? await SymbolAsync( tag, accessor, token ).ConfigureAwait( false ) : null;
      Charge( 128 + ( binding?.Length ?? 0 ) * 2L );
      bindings.Add( Index.Edge( node.Children, 1 ), binding );
      cursor = Index.Edge( node.Children, 2 );
    }
    return bindings;
  }

  private string PathFor( long id )
  {
    List<string> parts = [ ];
    for ( var depth = 0; depth <= Options.MaximumDepth; depth++ )
    {
      var node = Index.Get( id );
      if ( node.Parent < 0 )
        break;
      parts.Add( node.ParentSlot < 0 ? "@attributes" : "[" + node.ParentSlot.ToString( CultureInfo.InvariantCulture ) + "]" );
      id = node.Parent;
    }
    parts.Reverse();
    return "$root" + string.Concat( parts );
  }

  /// <summary>
  /// Sets frame.Rows and RowNameKind from row.names, or from the first sized column when row.names
  /// is absent, and reaches nested frames through SizeAsync. The active set holds frames being
  /// sized, so a frame reached again from inside itself gets a cycle issue.
  /// </summary>
  private async ValueTask FrameSizeAsync( RFrame frame, RAccessor accessor, HashSet<long> active, CancellationToken token )
  {
    // Every 16 levels of nesting it forces an asynchronous yield, so the continuation resumes from
    // a queued callback and deep nesting does not keep growing one synchronous call stack.
    var stackBoundary = ( active.Count is not 0 ) && ( active.Count & 15 ) == 0;
    if ( stackBoundary )
      await Task.CompletedTask.ConfigureAwait( ConfigureAwaitOptions.ForceYielding );
    // Memoized: a frame that is already sized or already failed is not computed again.
    if ( frame.Rows >= 0 || frame.Issue is not null )
      return;
    if ( !active.Add( frame.Id ) )
    {
      frame.Issue = "Cyclic nested data-frame geometry is unresolved.";
      return;
    }
    var attributes = frame.Attributes;
    // An attribute issue, or a duplicated row.names or class attribute, blocks row-name
    // interpretation; columns are still visited below.
    if ( attributes.Issue is not null || attributes.Conflicts.Contains( "row.names" ) || attributes.Conflicts.Contains( "class" ) )
      frame.Issue = attributes.Issue ?? "Conflicting attributes prevent frame interpretation.";
    else if ( attributes.Values.TryGetValue( "row.names", out var rowNames ) )
    {
      frame.RowNames = rowNames;
      var names = Index.Get( Index.Resolve( rowNames ) );
      // R's compact row names are an integer pair whose first element is NA (int.MinValue). The
      // second element is the count, negative for automatic names. For example, (NA, -5) gives 5
      // rows of kind compact-automatic, and (NA, 5) gives compact-explicit.
      var compact = names.Type == 13 && names.Length == 2 && (int)await accessor.WordAsync( names, 0, 0, token ).ConfigureAwait( false ) == int.MinValue;
      if ( compact )
      {
        var count = (int)await accessor.WordAsync( names, 1, 0, token ).ConfigureAwait( false );
        if ( count == int.MinValue )
          frame.Issue = "Compact R row names contain a missing count.";
        else
        {
          frame.Rows = Math.Abs( (long)count );
          frame.RowNameKind = count < 0 ? "compact-automatic" : "compact-explicit";
        }
      }
      else if ( names.Type is 13 or 16 )
      {
        // Explicit integer or character row names give one row per element.
        frame.Rows = names.Length;
        frame.RowNameKind = "explicit";
      }
      else if ( names.Type == 238 )
      {
        // ALTREP row names are profiled without running methods; only a resolved integer or text
        // profile supplies the size.
        var info = await AltRepAsync( Index.Resolve( rowNames ), RInterpretation.Native, accessor, active, token, true ).ConfigureAwait( false );
        if ( info.Kind is RColumnKind.Integer or RColumnKind.Text && info.Issue is null )
        {
          frame.Rows = info.Size;
          frame.RowNameKind = "explicit-altrep";
        }
        else frame.Issue = "The R row-name ALTREP profile is unresolved.";
      }
      else frame.Issue = "The R row-name representation is unresolved.";
    }
    // Every column is sized even when the row count is already known, so nested frames inside
    // columns also get their counts.
    var node = Index.Get( frame.Id );
    for ( long child = 0; child < node.Length; child++ )
    {
      var column = Index.Resolve( Index.Edge( node.Children, child ) );
      var size = await SizeAsync( column, accessor, active, token ).ConfigureAwait( false );
      // Columns set the count only when there is no row.names attribute at all. The first column
      // with a known size wins, and later disagreements surface when columns are planned.
      if ( size >= 0 && frame.Rows < 0 && frame.RowNames < 0 )
      {
        frame.Rows = size;
        frame.RowNameKind = "absent-inferred-from-columns";
      }
    }
    if ( frame.Rows < 0 )
      frame.Diagnostics.Add( new( "UnknownRowCount", frame.Issue ?? "No row-name or column evidence establishes the row count.", node.Offset ) );
    // Leaving the active set lets another path reach this frame again without a false cycle.
    active.Remove( frame.Id );
    if ( stackBoundary )
      await Task.CompletedTask.ConfigureAwait( ConfigureAwaitOptions.ForceYielding );
  }

  /// <summary>
  /// Returns a value's row extent: a nested frame's row count, the first dimension when a dim
  /// attribute exists, the element count for vector types, 0 for a terminator and -1 when unknown.
  /// A conflicting dim gives -1, and a dim whose product differs from the length throws
  /// InvalidDataException from DimensionsAsync.
  /// </summary>
  private async ValueTask<long> SizeAsync( long id, RAccessor accessor, HashSet<long> active, CancellationToken token )
  {
    var node = Index.Get( Index.Resolve( id ) );
    if ( FrameIndexes.TryGetValue( id, out var frameIndex ) )
    {
      await FrameSizeAsync( Frames[ frameIndex ], accessor, active, token ).ConfigureAwait( false );
      return Frames[ frameIndex ].Rows;
    }
    var attributes = await AttributesAsync( id, accessor, token ).ConfigureAwait( false );
    var length = node.Length;
    // The ALTREP length comes from its profile, and is -1 when unresolved.
    if ( node.Type == 238 )
      length = ( await AltRepAsync( id, RInterpretation.Native, accessor, active, token, true ).ConfigureAwait( false ) ).Size;
    if ( attributes.Conflicts.Contains( "dim" ) )
      return -1;
    if ( length >= 0 && attributes.Values.TryGetValue( "dim", out var dimension ) )
    {
      var dimensions = await DimensionsAsync( dimension, length, accessor, token ).ConfigureAwait( false );
      return dimensions.Length is 0 ? -1 : dimensions[ 0 ];
    }
    return node.Type == 238 ? length
      : node.Type is 10 or 13 or 14 or 15 or 16 or 19 or 20 or 24 ? node.Length
      : node.Type is 0 or 254 ? 0 : -1;
  }

  /// <summary>
  /// Reads a dim attribute as 1 to MaximumDepth nonnegative integers whose checked product must
  /// equal the vector length. For example, dim (4, 3) over 12 elements returns [4, 3] but over 10
  /// elements throws; NA is negative and is rejected.
  /// </summary>
  private async ValueTask<int[]> DimensionsAsync( long id, long length, RAccessor accessor, CancellationToken token )
  {
    var dimensions = Index.Get( Index.Resolve( id ) );
    if ( dimensions.Type != 13 || dimensions.Length < 1 || dimensions.Length > Options.MaximumDepth )
      throw new NotSupportedException( "R dimensions must be a nonempty bounded integer vector." );
    var values = new int[ (int)dimensions.Length ];
    long product = 1;
    for ( var index = 0; index < values.Length; index++ )
    {
      values[ index ] = (int)await accessor.WordAsync( dimensions, index, 0, token ).ConfigureAwait( false );
      if ( values[ index ] < 0 )
        throw new InvalidDataException( "Negative or missing R dimension." );
      product = checked( product * values[ index ] );
    }
    if ( product != length )
      throw new InvalidDataException( "R dimension product disagrees with the stored vector length." );
    return values;
  }

  /// <summary>
  /// Builds and caches one column plan per frame element for one mode. Names come from the names
  /// attribute only when it is an unconflicted type 16 vector of matching length. A name that fails
  /// to decode stays unresolved and is given as the empty string.
  /// </summary>
  internal async ValueTask<RColumnPlan[]> FrameColumnsAsync( RFrame frame, RInterpretation mode, RAccessor accessor, HashSet<long> active, CancellationToken token )
  {
    if ( frame.Columns[ (int)mode ] is { } cached )
      return cached;
    var node = Index.Get( frame.Id );
    // Rejects frames whose column count times a 512-byte estimate exceeds the metadata limit,
    // before any arrays are allocated.
    if ( node.Length > int.MaxValue || node.Length * 512L > Options.MaximumMetadataBytes )
      throw new InvalidDataException( "R frame has too many columns for the metadata budget." );
    string?[] names = new string?[ (int)node.Length ];
    if ( frame.Attributes.Values.TryGetValue( "names", out var nameAttribute ) && !frame.Attributes.Conflicts.Contains( "names" ) )
    {
      var nameVector = Index.Get( Index.Resolve( nameAttribute ) );
      if ( nameVector.Type == 16 && nameVector.Length == node.Length )
        for ( var column = 0; column < names.Length; column++ )
          try { names[ column ] = await accessor.TextAsync( Index.Edge( nameVector.Children, column ), token ).ConfigureAwait( false ); }
          catch ( Exception e ) when ( e is DecoderFallbackException or NotSupportedException ) { /* Preserve positional identity. */ }
    }
    RColumnPlan[] columns = new RColumnPlan[ (int)node.Length ];
    Charge( node.Length * 320 );
    HashSet<string> unique = new( StringComparer.Ordinal );
    for ( var column = 0; column < columns.Length; column++ )
    {
      var id = Index.Edge( node.Children, column );
      var plan = await PlanAsync( id, mode, accessor, active, token ).ConfigureAwait( false );
      plan.Name = names[ column ] ?? "";
      plan.NameResolved = names[ column ] is not null;
      // A column whose size differs from the frame's rows, for example a known length against an
      // unknown row count, gets an issue unless its plan already has one.
      if ( plan.Size != frame.Rows )
        plan.Issue ??= "Column length does not agree with the frame's established row count.";
      // A frame-level issue is inherited by every column that has none of its own.
      plan.Issue ??= frame.Issue;
      columns[ column ] = plan;
      // Duplicates are diagnosed only in Semantic mode, so the frame gets one diagnostic per
      // duplicate instead of one per mode.
      if ( mode is RInterpretation.Semantic && names[ column ] is { } name && !unique.Add( name ) )
        frame.Diagnostics.Add( new( "DuplicateColumnName", "Duplicate source names are preserved; select ambiguous columns by index.", Index.Get( id ).Offset ) );
    }
    frame.Columns[ (int)mode ] = columns;
    return columns;
  }

  /// <summary>
  /// Produces the Arrow-facing plan for one value in one mode. It checks ALTREP first, then a dim
  /// attribute (matrix), then a known data frame (struct), then the plain storage type. The active
  /// set is both the cycle guard and the depth counter. NotSupportedException becomes the plan's
  /// Issue, while InvalidDataException and budget failures propagate.
  /// </summary>
  internal async ValueTask<RColumnPlan> PlanAsync( long id, RInterpretation mode, RAccessor accessor, HashSet<long> active, CancellationToken token, bool ignoreDimensions = false )
  {
    var stackBoundary = ( active.Count is not 0 ) && ( active.Count & 15 ) == 0;
    if ( stackBoundary )
      await Task.CompletedTask.ConfigureAwait( ConfigureAwaitOptions.ForceYielding );
    id = Index.Resolve( id );
    var node = Index.Get( id );
    // Starts from the stored length; later steps replace the size, kind, type and issue.
    var plan = new RColumnPlan { Id = id, Node = node, Size = node.Length, Mode = mode };
    // Reaching MaximumDepth levels, or re-entering an id already on the active path, stops with an
    // issue instead of recursing.
    if ( active.Count >= Options.MaximumDepth || !active.Add( id ) )
    {
      plan.Issue = "Cyclic or excessively nested R values require raw object inspection.";
      return plan;
    }
    try
    {
      // plainNode records whether a dim attribute exists, so an ALTREP's inner plan skips
      // dimension handling that this method applies itself.
      var plainNode = ( plan.Attributes = await AttributesAsync( id, accessor, token ).ConfigureAwait( false ) ).Values.ContainsKey( "dim" );
      plan.Issue = plan.Attributes.Issue;
      if ( plan.Attributes.Conflicts.Count != 0 )
        plan.Issue ??= "Conflicting R attributes prevent dependent column interpretation.";
      if ( node.Type == 238 )
      {
        active.Remove( id ); // ALTREP representation data sharing within one column is legal.
        // AltRepAsync puts this id on the active set itself, which is why it was removed just
        // before; the expanded plan replaces this one unless a dim wraps it.
        var expanded = await AltRepAsync( id, mode, accessor, active, token, ignoreDimensions || plainNode ).ConfigureAwait( false );
        expanded.Attributes = plan.Attributes;
        expanded.Issue ??= plan.Issue;
        await SemanticsAsync( expanded, accessor, token ).ConfigureAwait( false );
        // A dim on an ALTREP value wraps the expanded plan in the same matrix shape as the plain
        // case below.
        if ( !ignoreDimensions && expanded.Size >= 0 && plan.Attributes.Values.TryGetValue( "dim", out var altDimension ) )
        {
          var dimensions = await DimensionsAsync( altDimension, expanded.Size, accessor, token ).ConfigureAwait( false );
          plan.Node = expanded.Node;
          plan.Kind = RColumnKind.Matrix;
          plan.Size = dimensions[ 0 ];
          plan.Dimensions = dimensions;
          plan.Children = [ expanded ];
          plan.Type = expanded.Type;
          plan.Issue ??= expanded.Issue;
          plan.MaximumRowBytes = expanded.MaximumRowBytes;
          // Adds 8 bytes per row per dimension to the element bytes; for dim (10, 3, 2) that adds
          // 10 * 8 * 3 = 240.
          plan.TotalValueBytes = expanded.TotalValueBytes + plan.Size * 8 * dimensions.Length;
          // Trailing axes become nested FixedSizeList types, working from the last axis inward.
          // With dim (10, 3, 2) and 8-byte elements, the type is a FixedSizeList of 3 over a
          // FixedSizeList of 2, and MaximumRowBytes grows 8, 17, 52.
          for ( var axis = dimensions.Length - 1; axis >= 1; axis-- )
          {
            if ( dimensions[ axis ] == 0 )
            {
              plan.Issue = "Zero-width array dimensions cannot be represented as Arrow FixedSizeList.";
              break;
            }
            plan.Type = new FixedSizeListType( new Field( "item", plan.Type, true ), dimensions[ axis ] );
            plan.MaximumRowBytes = plan.MaximumRowBytes * dimensions[ axis ] + 1;
          }
          return plan;
        }
        return expanded;
      }
      // A dim attribute turns the value into a matrix column whose rows are the first dimension;
      // the same id is planned again with dimensions ignored to get the element type.
      if ( !ignoreDimensions && plan.Attributes.Values.TryGetValue( "dim", out var dimension ) )
      {
        // An established dim prevents columnar interpretation of the row dimension.
        var dimensions = await DimensionsAsync( dimension, node.Length, accessor, token ).ConfigureAwait( false );
        // Removed first so that the re-entry for the same id is not taken as a cycle.
        active.Remove( id );
        RColumnPlan child = await PlanAsync( id, mode, accessor, active, token, true ).ConfigureAwait( false );
        plan.Kind = RColumnKind.Matrix;
        plan.Size = dimensions[ 0 ];
        plan.Dimensions = dimensions;
        plan.Children = [ child ];
        plan.Type = child.Type;
        plan.MaximumRowBytes = child.MaximumRowBytes;
        plan.TotalValueBytes = child.TotalValueBytes + plan.Size * 8 * dimensions.Length;
        for ( var axis = dimensions.Length - 1; axis >= 1; axis-- )
        {
          if ( dimensions[ axis ] == 0 )
          {
            plan.Issue = "Zero-width array dimensions cannot be represented as Arrow FixedSizeList.";
            break;
          }
          plan.Type = new FixedSizeListType( new Field( "item", plan.Type, true ), dimensions[ axis ] );
          plan.MaximumRowBytes = plan.MaximumRowBytes * dimensions[ axis ] + 1;
        }
        plan.Issue ??= child.Issue;
      }
      else if ( FrameIndexes.TryGetValue( id, out var nestedFrame ) )
      {
        // A known nested data frame becomes a struct of its own column plans in the same mode,
        // with rows taken from that frame's count.
        plan.Kind = RColumnKind.Frame;
        plan.Size = Frames[ nestedFrame ].Rows;
        RColumnPlan[] members = await FrameColumnsAsync( Frames[ nestedFrame ], mode, accessor, active, token ).ConfigureAwait( false );
        plan.Children = members;
        // Row and total byte estimates sum the children, plus one byte per row for the struct
        // itself.
        plan.MaximumRowBytes = plan.Children.Sum( child => child.MaximumRowBytes ) + 1;
        plan.TotalValueBytes = plan.Children.Sum( child => child.TotalValueBytes ) + Math.Max( 0, plan.Size );
        if ( plan.Children.Length == 0 )
        {
          plan.Issue ??= "Apache Arrow 23 cannot construct an empty Struct type; select the nested zero-column frame separately.";
          return plan;
        }
        plan.Type = new StructType( [ .. plan.Children.Select( child => new Field( child.Name, child.Type, true ) ) ] );
        // The first child issue, in column order, becomes the struct's issue when it has none.
        plan.Issue ??= plan.Children.FirstOrDefault( child => child.Issue is not null )?.Issue;
      }
      else
      {
        switch ( node.Type )
        {
          case 0 or 254:
            // Arrow has no Null type in this binding. A one-row sentinel would add
            // nonzero physical bytes and become a column. Preserve an empty column
            // when mixed list/atomic NULL also forces Struct.
            plan.Kind = RColumnKind.Null;
            plan.Size = 0;
            break;
          // Logical vectors stay as their stored integers in Raw mode and become booleans
          // otherwise.
          case 10:
            plan.Kind = mode is RInterpretation.Raw ? RColumnKind.Integer : RColumnKind.Logical;
            plan.Type = mode is RInterpretation.Raw ? Int32Type.Default : BooleanType.Default;
            break;
          case 13:
            plan.Kind = RColumnKind.Integer;
            plan.Type = Int32Type.Default;
            break;
          case 14:
            plan.Kind = RColumnKind.Real;
            plan.Type = DoubleType.Default;
            break;
          case 15:
            plan.Kind = RColumnKind.Complex;
            plan.Type = new StructType( [
              new Field( "real", DoubleType.Default, true ),
              new Field( "imaginary", DoubleType.Default, true ) ] );
            break;
          case 16:
            plan.Kind = RColumnKind.Text;
            // The character output mode decides between Arrow binary and string values.
            plan.Type = Options.CharacterOutput is CharacterOutput.Binary ? BinaryType.Default : StringType.Default;
            break;
          case 24:
            plan.Kind = RColumnKind.Raw;
            plan.Type = UInt8Type.Default;
            break;
          // List-like values are planned element by element and skip the class-driven pass.
          case 19 or 20:
            await ListPlanAsync( plan, accessor, active, token ).ConfigureAwait( false );
            return plan;
          // Any other node type is kept only as an issue; no value interpretation is attempted.
          default:
            plan.Issue ??= $"R type {node.Type} has no non-executing Arrow value interpretation.";
            return plan;
        }
        // Class-driven types and value checks run for every atomic kind, including NULL.
        await SemanticsAsync( plan, accessor, token ).ConfigureAwait( false );
      }
    }
    catch ( NotSupportedException e ) { plan.Issue ??= e.Message; }
    finally
    {
      // The id leaves the active path on every exit, including after an exception.
      active.Remove( id );
      if ( stackBoundary )
        await Task.CompletedTask.ConfigureAwait( ConfigureAwaitOptions.ForceYielding );
    }
    return plan;
  }

  /// <summary>
  /// Applies class attributes to an atomic plan in the modes that allow it: factors in Semantic and
  /// FactorsOnly, and Date, POSIXct and difftime in Semantic and TemporalOnly. The storage type is
  /// the sequence type for compact ALTREP sequences and the node type otherwise; a value scan
  /// follows.
  /// </summary>
  private async ValueTask SemanticsAsync( RColumnPlan plan, RAccessor accessor, CancellationToken token )
  {
    var mode = plan.Mode;
    var node = plan.Node;
    var storageType = plan.Sequence ? plan.SequenceType : node.Type;
    if ( mode is RInterpretation.Semantic or RInterpretation.FactorsOnly && Enumerable.Contains( plan.Attributes.Classes, "factor", StringComparer.Ordinal ) )
    {
      // A factor needs integer storage (type 13) and a levels attribute that resolves to a type 16
      // vector; otherwise it keeps its storage kind with an issue.
      if ( storageType != 13 || !plan.Attributes.Values.TryGetValue( "levels", out var levels ) || Index.Get( Index.Resolve( levels ) ).Type != 16 )
        plan.Issue = "Factor codes or levels have unresolved storage.";
      else
      {
        plan.Kind = RColumnKind.Factor;
        plan.Levels = Index.Resolve( levels );
        // Dictionary indices are Int32, and the ordered class sets the dictionary's ordered flag.
        plan.Type = new DictionaryType( Int32Type.Default,
          Options.CharacterOutput is CharacterOutput.Binary ? BinaryType.Default : StringType.Default,
          plan.Attributes.Classes.Contains( "ordered", StringComparer.Ordinal ) );
        var levelNode = Index.Get( plan.Levels );
        // Materializing an ALTREP level vector may execute its methods. Check its
        // concrete metadata and element bytes first, so this core remains non-evaluative.
        RColumnPlan levelPlan = new() { Node = levelNode, Kind = RColumnKind.Text, Size = levelNode.Length };
        // Validating the level texts as a text plan makes a level that cannot be decoded an issue
        // on the factor column.
        await ValidateValuesAsync( levelPlan, accessor, token ).ConfigureAwait( false );
        plan.Issue ??= levelPlan.Issue;
      }
    }
    // Temporal classes apply only to integer or real storage, and the first match in the order
    // Date, POSIXct, difftime wins.
    if ( mode is RInterpretation.Semantic or RInterpretation.TemporalOnly && ( storageType is 13 or 14 ) )
    {
      // Date values map to Date32 days directly; POSIXct seconds are scaled by one million into
      // microsecond timestamps labelled UTC.
      if ( Enumerable.Contains( plan.Attributes.Classes, "Date", StringComparer.Ordinal ) )
      { plan.Kind = RColumnKind.Date; plan.Type = Date32Type.Default; }
      else if ( Enumerable.Contains( plan.Attributes.Classes, "POSIXct", StringComparer.Ordinal ) )
      { plan.Kind = RColumnKind.Timestamp; plan.Type = new TimestampType( TimeUnit.Microsecond, "UTC" ); plan.Scale = 1_000_000; }
      else if ( Enumerable.Contains( plan.Attributes.Classes, "difftime", StringComparer.Ordinal ) )
      {
        plan.Kind = RColumnKind.Duration;
        plan.Type = DurationType.FromTimeUnit( TimeUnit.Microsecond );
        if ( !plan.Attributes.Values.TryGetValue( "units", out var units ) )
          plan.Issue = "difftime has no units declaration.";
        else
        {
          var unit = await StringsAsync( units, accessor, token ).ConfigureAwait( false );
          // Each unit maps to microseconds per unit. An unknown unit, or a units vector that is
          // not exactly one string, leaves Scale 0 and an issue. For example, 1.5 with mins
          // becomes 90,000,000 microseconds.
          plan.Scale = unit.Length == 1 ? unit[ 0 ] switch { "secs" => 1_000_000.0, "mins" => 60_000_000.0,
            "hours" => 3_600_000_000.0, "days" => 86_400_000_000.0, "weeks" => 604_800_000_000.0, _ => 0.0 } : 0;
          if ( plan.Scale == 0 )
            plan.Issue = "Unresolved difftime units.";
        }
      }
    }
    await ValidateValuesAsync( plan, accessor, token ).ConfigureAwait( false );
    // When validation left no total, the total is estimated as rows times the widest row.
    if ( plan.TotalValueBytes == 0 && plan.Size > 0 )
      plan.TotalValueBytes = plan.Size * plan.MaximumRowBytes;
  }

  /// <summary>
  /// Plans a list column by planning each element and grouping elements with equal type keys into
  /// at most 128 variants. Each row's variant number is stored in index edges reserved for this
  /// list. The result is a list of one element type, or a dense union of lists.
  /// </summary>
  private async ValueTask ListPlanAsync( RColumnPlan plan, RAccessor accessor, HashSet<long> active, CancellationToken token )
  {
    List<RColumnPlan> variants = [ ];
    Dictionary<string, int> types = new( StringComparer.Ordinal );
    Dictionary<int, int> plainTypes = [ ];
    plan.MaximumRowBytes = 8;
    plan.Variants = Index.Reserve( plan.Size );
    for ( long row = 0; row < plan.Size; row++ )
    {
      if ( ( row & 1023 ) == 0 )
        token.ThrowIfCancellationRequested();
      // A list's representative type does not determine its element types. Dispatch
      // exactly from each physical child rather than using a bounded prefix sample.
      var child = Index.Edge( plan.Node.Children, row );
      var childNode = Index.Get( Index.Resolve( child ) );
      // Use one metadata state machine per equal plain type. Atomic children with
      // attributes, such as factor and temporal columns, still get their own plan.
      var plain = childNode.Attributes < 0 && ( childNode.Type is 0 or 13 or 14 or 15 or 24 or 254
        || childNode.Type == 10 && plan.Mode is RInterpretation.Raw );
      RColumnPlan childPlan;
      if ( plain && plainTypes.TryGetValue( childNode.Type, out var sharedPlan ) )
      {
        var shared = variants[ sharedPlan ];
        // The reused cost is the element count times the shared per-element estimate plus 8; for
        // example, 100 elements with an estimate of 8 add 808 bytes.
        var childBytes = checked( childNode.Length * shared.MaximumRowBytes + 8 );
        plan.MaximumRowBytes = Math.Max( plan.MaximumRowBytes, childBytes );
        plan.TotalValueBytes = checked( plan.TotalValueBytes + childBytes );
        Index.SetEdge( plan.Variants, row, sharedPlan );
        continue;
      }
      else childPlan = await PlanAsync( child, plan.Mode, accessor, active, token ).ConfigureAwait( false );
      // Elements of unknown size (-1) add no bytes but still choose a variant.
      if ( childPlan.Size >= 0 )
      {
        var childBytes = checked( childPlan.TotalValueBytes + 8 );
        plan.MaximumRowBytes = Math.Max( plan.MaximumRowBytes, childBytes );
        plan.TotalValueBytes = checked( plan.TotalValueBytes + childBytes );
      }
      // Elements with equal type keys share one variant even when they are different objects.
      var key = await TypeKeyAsync( childPlan, accessor, token ).ConfigureAwait( false );
      if ( !types.TryGetValue( key, out var typeIndex ) )
      {
        // A new key arriving after 128 distinct ones ends planning with an issue, and no list or
        // union type is set.
        if ( variants.Count == 128 )
        {
          // Arrow's union ids are also dataset field indices. Keep this core bounded
          // and deterministic instead of silently merging distinct R list members.
          plan.Issue = "This R list needs more than 128 Arrow union variants; nested union expansion is not implemented.";
          return;
        }
        typeIndex = variants.Count;
        types.Add( key, typeIndex );
        variants.Add( childPlan );
        Charge( 256 );
      }
      // Only the first plain element of a type is registered here; later ones take the shortcut
      // above.
      if ( plain )
        plainTypes.Add( childNode.Type, typeIndex );
      Index.SetEdge( plan.Variants, row, typeIndex );
      plan.Issue ??= childPlan.Issue;
    }
    // Arrow list element fields are not nullable. A logical NA inside a list is still a
    // logical element, not SQL NULL. Promote null/element only when both types occur.
    var sentinel = variants.FindIndex( child => child.Kind is RColumnKind.Null );
    if ( variants.Count == 2 && sentinel >= 0 )
    {
      variants.RemoveAt( sentinel );
      for ( long row = 0; row < plan.Size; row++ )
        Index.SetEdge( plan.Variants, row, 0 );
    }
    plan.Children = [ .. variants ];
    if ( variants.Count <= 1 )
    {
      plan.Kind = RColumnKind.List;
      plan.Type = new ListType( variants.Count == 0 ? NullType.Default : variants[ 0 ].Type );
    }
    else
    {
      // Union members are ordered by their ordinal type key, not by first appearance, and every
      // row's variant is remapped to that order. For instance, if the first-seen key sorts second,
      // remap is [1, 0] and rows swap variants.
      var uniqueTypes = types.Keys.Order( StringComparer.Ordinal ).ToArray();
      var remap = new int[ uniqueTypes.Length ];
      RColumnPlan[] uniqueChildren = new RColumnPlan[ uniqueTypes.Length ];
      for ( var index = 0; index < uniqueTypes.Length; index++ )
      {
        remap[ types[ uniqueTypes[ index ] ] ] = index;
        uniqueChildren[ index ] = variants[ types[ uniqueTypes[ index ] ] ];
      }
      for ( long row = 0; row < plan.Size; row++ )
        Index.SetEdge( plan.Variants, row, remap[ (int)Index.Edge( plan.Variants, row ) ] );
      plan.Children = uniqueChildren;
      plan.Kind = RColumnKind.Union;
      // Each union member is a nullable list of that variant's type, named v0, v1 and so on, with
      // type ids equal to positions.
      plan.Type = new UnionType( [ .. uniqueChildren.Select(( child, index ) => new Field( "v" + index, new ListType( child.Type ), true ) ) ],
        Enumerable.Range( 0, uniqueChildren.Length ), UnionMode.Dense );
    }
    // The variant table is stored in this mode's slot on the node and written back, so each
    // interpretation keeps its own mapping.
    var nodeWithVariants = Index.Get( plan.Id );
    if ( plan.Mode is RInterpretation.Semantic )
      nodeWithVariants.SemanticVariants = plan.Variants;
    else if ( plan.Mode is RInterpretation.Native )
      nodeWithVariants.NativeVariants = plan.Variants;
    else if ( plan.Mode is RInterpretation.TemporalOnly )
      nodeWithVariants.TemporalVariants = plan.Variants;
    else if ( plan.Mode is RInterpretation.FactorsOnly )
      nodeWithVariants.FactorVariants = plan.Variants;
    else nodeWithVariants.RawVariants = plan.Variants;
    Index.Set( plan.Id, nodeWithVariants );
    plan.Node = nodeWithVariants;
  }

  /// <summary>
  /// Serializes a plan's type tree into a string key using an explicit stack, so depth adds no call
  /// frames. Each node writes its kind, Arrow type id and scale, then factor level identity and
  /// ordering, then its trailing dimensions. Its children follow inside parentheses as
  /// length-prefixed names, so an unnamed child starts with 0:=.
  /// </summary>
  private async ValueTask<string> TypeKeyAsync( RColumnPlan plan, RAccessor accessor, CancellationToken token )
  {
    System.Text.StringBuilder key = new();
    Stack<(RColumnPlan Value, int Phase)> pending = new();
    pending.Push( (plan, -1) );
    while ( pending.TryPop( out var item ) )
    {
      var current = item.Value;
      if ( item.Phase < 0 )
      {
        key.Append( (int)current.Kind ).Append( ':' ).Append( (int)current.Type.TypeId ).Append( ':' )
          .Append( current.Scale.ToString( CultureInfo.InvariantCulture ) ).Append( ':' );
        // A factor without an issue uses the canonical level identity, so factors with equal
        // levels share a key; one with an issue uses its own levels id and only matches itself.
        if ( current.Kind is RColumnKind.Factor )
          key.Append( current.Issue is null ? await LevelIdentityAsync( current.Levels, accessor, token ).ConfigureAwait( false )
            : current.Levels ).Append( ':' ).Append( ( (DictionaryType)current.Type ).Ordered ).Append( ':' );
        for ( var dimension = 1; dimension < current.Dimensions.Length; dimension++ )
          key.Append( current.Dimensions[ dimension ] ).Append( ',' );
        key.Append( '(' );
        // Phase counts the children already emitted; pushing the node back before a child makes
        // that child's whole key appear before its next sibling.
        pending.Push( (current, 0) );
      }
      else if ( item.Phase < current.Children.Length )
      {
        var child = current.Children[ item.Phase ];
        key.Append( child.Name.Length ).Append( ':' ).Append( child.Name ).Append( '=' );
        pending.Push( (current, item.Phase + 1) );
        pending.Push( (child, -1) );
      }
      else key.Append( ')' );
    }
    return key.ToString();
  }

  /// <summary>
  /// Maps a factor level vector to a canonical id: the first vector seen with identical length and
  /// text bytes. Vectors are bucketed by length and a hash of each element's byte length (-1 for
  /// NA) and bytes, compared exactly only within a bucket, and memoized.
  /// </summary>
  private async ValueTask<long> LevelIdentityAsync( long levels, RAccessor accessor, CancellationToken token )
  {
    if ( _levelIdentities.TryGetValue( levels, out var identity ) )
      return identity;
    var node = Index.Get( levels );
    // Levels are compared in decoded form only when character output is String; otherwise their
    // stored bytes are compared.
    var decode = Options.CharacterOutput is CharacterOutput.String;
    // Unique labels are constant across apparently different list-variant streams.
    // Compare cheap count/hash pairs first so large unique level sets stay linear.
    HashCode hash = new();
    for ( long index = 0; index < node.Length; index++ )
    {
      token.ThrowIfCancellationRequested();
      var bytes = await accessor.TextBytesAsync( Index.Edge( node.Children, index ), decode, token ).ConfigureAwait( false );
      hash.Add( bytes?.Length ?? -1 );
      if ( bytes is not null )
        hash.AddBytes( bytes.Value.Span );
    }
    var signature = (node.Length, hash.ToHashCode());
    Charge( 64 );
    if ( !_levelCandidates.TryGetValue( signature, out var candidates ) )
    {
      Charge( 128 );
      candidates = [ ];
      _levelCandidates.Add( signature, candidates );
    }
    foreach ( var candidate in candidates )
    {
      if ( await EqualLevelsAsync( node, Index.Get( candidate ), accessor, decode, token ).ConfigureAwait( false ) )
      {
        _levelIdentities.Add( levels, candidate );
        return candidate;
      }
    }
    candidates.Add( levels );
    _levelIdentities.Add( levels, levels );
    return levels;
  }

  /// <summary>
  /// Compares two level vectors of equal length element by element. Identical resolved text ids are
  /// skipped, and NA (null bytes, length -1) equals only NA.
  /// </summary>
  private async ValueTask<bool> EqualLevelsAsync( RNode left, RNode right, RAccessor accessor, bool decode, CancellationToken token )
  {
    var saved = Array.Empty<byte>();
    try
    {
      for ( long index = 0; index < left.Length; index++ )
      {
        token.ThrowIfCancellationRequested();
        var leftText = Index.Resolve( Index.Edge( left.Children, index ) );
        var rightText = Index.Resolve( Index.Edge( right.Children, index ) );
        if ( leftText != rightText )
        {
          var first = await accessor.TextBytesAsync( leftText, decode, token ).ConfigureAwait( false );
          var length = first?.Length ?? -1;
          // The first text is copied into a pooled buffer, grown when needed, before the second
          // fetch, so the comparison uses its own copy rather than the span from the first fetch.
          if ( length > saved.Length )
          {
            var replacement = ArrayPool<byte>.Shared.Rent( length );
            ArrayPool<byte>.Shared.Return( saved );
            saved = replacement;
          }
          first.GetValueOrDefault().Span.CopyTo( saved );
          var second = await accessor.TextBytesAsync( rightText, decode, token ).ConfigureAwait( false );
          // Lengths decide first, and bytes are compared only for nonempty, non-NA text.
          if ( length != ( second?.Length ?? -1 ) || length > 0
            && !saved.AsSpan( 0, length ).SequenceEqual( second!.Value.Span ) )
            return false;
        }
      }
      return true;
    }
    finally { ArrayPool<byte>.Shared.Return( saved ); }
  }

  /// <summary>
  /// Scans values that a kind could misrepresent and stops at the first issue. Text rows are only
  /// sized, at four bytes per byte plus 32. Logical values must be 0 or 1, factor codes must lie
  /// between 1 and the level count, and temporal values must convert; NA values are skipped.
  /// </summary>
  private async ValueTask ValidateValuesAsync( RColumnPlan plan, RAccessor accessor, CancellationToken token )
  {
    var text = plan.Kind is RColumnKind.Text;
    if ( text )
    {
      plan.TotalValueBytes = 0;
      plan.MaximumRowBytes = 32;
    }
    // Integer, real, complex, raw and other kinds skip the value scan.
    if ( !text && plan.Kind is not (RColumnKind.Logical or RColumnKind.Factor
      or RColumnKind.Date or RColumnKind.Timestamp or RColumnKind.Duration) )
      return;
    long rounded = 0;
    for ( long row = 0; row < plan.Size && plan.Issue is null; row++ )
    {
      if ( ( row & 1023 ) == 0 )
        token.ThrowIfCancellationRequested();
      if ( text )
      {
        try
        {
          var text2 = await accessor.TextBytesAsync( Index.Edge( plan.Node.Children, row ),
            Options.CharacterOutput is CharacterOutput.String, token ).ConfigureAwait( false );
          plan.MaximumRowBytes = Math.Max( plan.MaximumRowBytes, checked( ( text2?.Length ?? 0 ) * 4L + 32 ) );
          plan.TotalValueBytes = checked( plan.TotalValueBytes + ( text2?.Length ?? 0 ) * 4L + 32 );
        }
        catch ( Exception e ) when ( e is DecoderFallbackException or NotSupportedException )
        { plan.Issue = e.Message; }
        continue;
      }
      var storageType = plan.Sequence ? plan.SequenceType : plan.Node.Type;
      // Compact sequences are computed rather than read: row r holds First + Increment * r,
      // encoded like a stored word so the NA test still applies.
      var value = plan.First + plan.Increment * row;
      var stored = plan.Sequence ? storageType == 13 ? (int)value : BitConverter.DoubleToInt64Bits( value )
        : await accessor.WordAsync( plan.Node, row, 0, token ).ConfigureAwait( false );
      if ( RAccessor.IsMissing( storageType, stored ) )
        continue;
      // Integer and logical storage is read as int; everything else is reinterpreted from double
      // bits.
      var number = storageType is 13 or 10 ? (int)stored : BitConverter.Int64BitsToDouble( stored );
      if ( plan.Kind is RColumnKind.Logical && number is not (0 or 1) )
        plan.Issue = "A logical vector contains a noncanonical value; use the raw view.";
      else if ( plan.Kind is RColumnKind.Factor && ( number < 1 || number > Index.Get( plan.Levels ).Length ) )
        plan.Issue = "A factor code does not select a stored level; use the native or raw view.";
      else if ( plan.Kind is RColumnKind.Date or RColumnKind.Timestamp or RColumnKind.Duration )
      {
        // Each value that needs microsecond rounding is counted; with RejectInexactTemporalValues
        // set, the first such value becomes an issue and ends the scan.
        try
        { Temporal( number, plan, out var exact ); rounded += exact ? 1 : 0; if ( exact && Options.RejectInexactTemporalValues ) plan.Issue = "The temporal value needs microsecond rounding; use native/raw or allow rounding."; }
        catch ( NotSupportedException e ) { plan.Issue = e.Message; }
      }
    }
    // One TemporalRounding diagnostic per column reports how many values were rounded.
    if ( rounded != 0 )
      Diagnostics.Add( new( "TemporalRounding", "R temporal values are rounded to microseconds using ties to even.", plan.Node.Offset, rounded ) );
  }

  /// <summary>
  /// Converts one R temporal number to Arrow storage. A Date must be a whole day count within int
  /// range. Other kinds are multiplied by their whole-number Scale and rounded to the nearest
  /// microsecond, ties to even, and rounded reports whether that changed the value. Non-finite or
  /// out-of-range values throw NotSupportedException.
  /// </summary>
  internal static long Temporal( double value, RColumnPlan plan, out bool rounded )
  {
    rounded = false;
    if ( plan.Kind is RColumnKind.Date )
    {
      if ( !double.IsFinite( value ) || value != Math.Truncate( value ) || value is < int.MinValue or > int.MaxValue )
        throw new NotSupportedException( "R Date values require integral Date32 days; use native/raw for this column." );
      return (long)value;
    }
    if ( !double.IsFinite( value ) || plan.Scale < 1 || plan.Scale != Math.Truncate( plan.Scale ) )
      throw new NotSupportedException( "R temporal value is outside Arrow microsecond range; use native/raw." );

    // Decompose the exact binary value and scale before rounding. Ties to even then compare
    // bit 127 against the remaining bits without any variable-magnitude decimal expansion.
    var bits = BitConverter.DoubleToInt64Bits( value );
    // Splits the double into sign, 53-bit significand (with the implicit leading bit for normal
    // numbers) and binary exponent, so the value is exactly magnitude * 2^exponent; for 1.5 the
    // magnitude is 3 * 2^51 and the exponent is -52.
    var negative = ( bits >>> 63 ) != 0;
    var exponentBits = (int)( bits >>> 52 & 0x7ff );
    UInt128 magnitude = (ulong)( bits & ( ( 1L << 52 ) - 1 ) );
    if ( exponentBits != 0 )
      magnitude |= 1UL << 52;
    var exponent = exponentBits == 0 ? -1074 : exponentBits - 1075;
    // The significand times the scale fits in UInt128 because both factors are below 2^64.
    var exact = magnitude * (ulong)plan.Scale;
    UInt128 scaled;
    // Nonnegative exponents shift left, and the guard keeps the result at or below 2^63 so the
    // sign bound below can decide.
    if ( exponent >= 0 )
    {
      if ( exponent > 63 || exact > ( (UInt128)1 << 63 ) >> exponent )
        throw new NotSupportedException( "R temporal value is outside Arrow microsecond range; use native/raw." );
      scaled = exact << exponent;
    }
    else if ( exponent <= -128 ) { scaled = 0; rounded = exact != 0; }
    else
    {
      // Negative exponents shift right and round the dropped fraction to nearest, ties to even.
      // For 1.5 at scale 1,000,000, exact is 1,500,000 * 2^52 and the shift is 52, giving
      // 1,500,000 with no rounding. For 2^-21 seconds the result is 1,000,000 >> 21 = 0 with a
      // fraction below half, so 0 and rounded is true.
      var shift = -exponent;
      UInt128 mask = ( (UInt128)1 << shift ) - 1;
      var fraction = exact & mask;
      UInt128 half = (UInt128)1 << shift - 1;
      scaled = exact >> shift;
      rounded = fraction != 0;
      if ( fraction > half || fraction == half && ( scaled & 1 ) != 0 )
        scaled++;
    }
    // Negative results may reach 2^63 so that long.MinValue stays representable; positive results
    // stop at long.MaxValue.
    var bound = negative ? (UInt128)1 << 63 : (UInt128)long.MaxValue;
    if ( scaled > bound )
      throw new NotSupportedException( "R temporal value is outside Arrow microsecond range; use native/raw." );
    return negative ? -(long)(ulong)scaled : (long)scaled;
  }

  /// <summary>
  /// Recognizes a few base-package ALTREP classes from their serialized class info and state,
  /// without running methods. Compact integer and real sequences become sequence plans, and wrap
  /// classes defer to the wrapped vector. Anything else, including a class from another package or
  /// an id already on the active path, gives an unresolved plan of size -1.
  /// </summary>
  private async ValueTask<RColumnPlan> AltRepAsync( long id, RInterpretation mode, RAccessor accessor, HashSet<long> active, CancellationToken token, bool ignoreDimensions = false )
  {
    var node = Index.Get( id );
    RColumnPlan Unresolved() => new()
    {
      Id = id,
      Node = node,
      Mode = mode,
      Size = -1,
      Issue = "Unresolved R ALTREP profile; no methods are executed.",
    };
    // ALTREP wrappers can reference their textual state/data symbols cyclically.
    // Keep wrapper identity in its own bounded traversal stack; data sharing within
    // one column must remain valid and is deliberately handled elsewhere.
    if ( !active.Add( id ) )
      return Unresolved();
    try
    {
      // Child 0 is the class info pairlist: its value (edge 1) is the class symbol, and the value
      // of its next pair is the package symbol.
      var info = Index.Get( Index.Resolve( Index.Edge( node.Children, 0 ) ) );
      if ( info.Type != 2 )
        return Unresolved();
      var name = await SymbolAsync( Index.Edge( info.Children, 1 ), accessor, token ).ConfigureAwait( false );
      var package = Index.Get( Index.Resolve( Index.Edge( info.Children, 2 ) ) );
      // A renamed ALTREP class cannot be born-digital recognized by this profile.
      if ( package.Type != 2 || await SymbolAsync( Index.Edge( package.Children, 1 ), accessor, token ).ConfigureAwait( false ) != "base" )
        return Unresolved();
      // Child 1 is the class state that the profiles below interpret.
      var stateId = Index.Resolve( Index.Edge( node.Children, 1 ) );
      var state = Index.Get( stateId );

      // R's compact sequence structure is bounded metadata in ALTINTEGER/ALTREAL.
      if ( name is "compact_intseq" or "compact_realseq" )
      {
        if ( state.Type is not (13 or 14) || state.Length != 3 )
          return Unresolved();
        // The state holds length, first value and increment. For state (5, 1, 1) the sequence runs
        // from 1 to 5, and for (3, -2, -1) it is -2, -3, -4.
        var length = await accessor.NumberAsync( state, 0, token ).ConfigureAwait( false );
        var first = await accessor.NumberAsync( state, 1, token ).ConfigureAwait( false );
        var increment = await accessor.NumberAsync( state, 2, token ).ConfigureAwait( false );
        // Length must be a finite whole number within MaximumVectorLength and the step exactly 1
        // or -1; a violation throws InvalidDataException rather than becoming an issue.
        if ( !double.IsFinite( length ) || length < 0 || length != Math.Truncate( length )
          || length > Options.MaximumVectorLength || !double.IsFinite( first ) || increment is not (1 or -1) )
          throw new InvalidDataException( "Invalid compact R ALTREP sequence state." );
        bool integer = name == "compact_intseq";
        // CheckCompact guarantees the exact final value fits R's integer domain.
        var last = first + increment * Math.Max( 0, length - 1 );
        // Integer sequences must start on a whole number, and both ends must stay above
        // int.MinValue, which R uses for NA, and at most int.MaxValue.
        if ( integer && ( first != Math.Truncate( first ) || first is <= int.MinValue or > int.MaxValue
          || last is <= int.MinValue or > int.MaxValue ) )
          throw new InvalidDataException( "Compact integer ALTREP escapes its integer domain." );
        // The state is registered once per node offset, and only the first registration is
        // charged.
        if ( _sequences.TryAdd( node.Offset, new( integer ? 13 : 14, (long)length, first, increment ) ) )
          Charge( 96 );
        return new() { Id = id, Node = node, Mode = mode, Kind = integer ? RColumnKind.Integer : RColumnKind.Real,
          Type = integer ? Int32Type.Default : DoubleType.Default, Size = (long)length,
          Sequence = true, SequenceType = integer ? 13 : 14, First = first, Increment = increment };
      }

      if ( name is "wrap_integer" or "wrap_logical" or "wrap_complex" or "wrap_real" or "wrap_list" or "wrap_raw" or "wrap_string" )
      {
        // These base-package wrappers are ordinary element-storing ALTREP objects. Inspect
        // only their wrapped source vector when its concrete type agrees with the profile.
        if ( state.Type != 2 )
          return Unresolved();
        // The wrapped vector is the value of the state pairlist's first pair; it is planned
        // recursively with the same mode and active set.
        var wrapped = await PlanAsync( Index.Edge( state.Children, 1 ), mode, accessor, active, token, ignoreDimensions ).ConfigureAwait( false );
        var expected = name switch { "wrap_integer" => 13, "wrap_logical" => 10, "wrap_real" => 14,
          "wrap_complex" => 15, "wrap_raw" => 24, "wrap_string" => 16, _ => 19 };
        // The wrapped storage type, or its sequence type, must match the class name; a mismatch
        // keeps the plan but sets an issue.
        if ( ( wrapped.Sequence ? wrapped.SequenceType : wrapped.Node.Type ) != expected )
          wrapped.Issue = "ALTREP wrapper storage conflicts with its declared base profile.";
        // The plan takes the wrapper's id, so later payload references use the ALTREP object.
        wrapped.Id = id;
        return wrapped;
      }
      return Unresolved();
    }
    finally { active.Remove( id ); }
  }

  /// <summary>
  /// Builds grouping plans from the modern groups attribute (1-based row lists in a .rows column of
  /// a key frame) and from the legacy indices, labels and vars attributes (0-based), keeping both
  /// when present. Plans without an issue then have every membership vector checked against the
  /// parent frame's row count.
  /// </summary>
  private async ValueTask GroupingAsync( RFrame frame, RAccessor accessor, CancellationToken token )
  {
    // dplyr 1.1 and historical plyr attributes are orthogonal. Retain both profiles rather
    // than choosing one by vendor and returning a silently incomplete grouping description.
    if ( frame.Attributes.Values.TryGetValue( "groups", out var groups ) )
    {
      RGroupingPlan group = new()
      {
        Layout = RGroupingLayout.Modern,
        Source = groups,
        Base = 1,
        Rowwise = Enumerable.Contains( frame.Attributes.Classes, "rowwise_df", StringComparer.Ordinal ),
      };
      if ( frame.Attributes.Conflicts.Contains( "groups" ) )
        group.Issue = "Conflicting modern groups attributes are preserved without choosing one.";
      // The groups value must itself be a discovered frame, and that frame is marked as a grouping
      // frame.
      if ( FrameIndexes.TryGetValue( Index.Resolve( groups ), out var keyFrame ) )
      {
        group.KeyFrame = keyFrame;
        Frames[ keyFrame ].Role = RFrameRole.Grouping;
        // Locate dplyr's reserved .rows list and protect it from key-column indexing.
        var columns = Frames[ keyFrame ].Columns[ 0 ] ?? await FrameColumnsAsync( Frames[ keyFrame ], RInterpretation.Semantic, accessor, [ ], token ).ConfigureAwait( false );
        var rows = Enumerable.Range( 0, columns.Length ).Where( column => columns[ column ].Name == ".rows" && columns[ column ].NameResolved ).ToArray();
        // Exactly one resolved .rows column of list type 19 is required; the remaining columns are
        // the keys.
        if ( rows.Length == 1 && columns[ rows[ 0 ] ].Node.Type is 19 )
        {
          group.Rows = columns[ rows[ 0 ] ].Id;
          group.Count = columns[ rows[ 0 ] ].Size;
          // The number of row lists must equal the key frame's rows, one list per group.
          if ( group.Count != Frames[ keyFrame ].Rows || columns[ rows[ 0 ] ].Issue is not null )
            group.Issue = "The grouping row vector does not agree with its group-key frame.";
          group.KeyColumns = Enumerable.Range( 0, columns.Length ).Where( column => column != rows[ 0 ] ).ToArray();
          if ( Frames[ keyFrame ].Attributes.Values.TryGetValue( ".drop", out var droppedGroups ) )
          {
            var dropped = Index.Get( Index.Resolve( droppedGroups ) );
            if ( dropped.Type is 10 && dropped.Length is 1 )
            {
              // .drop must be a logical scalar holding 0 or 1; NA or any other value leaves Drop
              // null with an issue.
              var value = await accessor.WordAsync( dropped, 0, 0, token ).ConfigureAwait( false );
              group.Drop = value is 0 or 1 ? value != 0 : null;
              if ( value is not (0 or 1) )
                group.Issue = "The grouping .drop declaration is not a nonmissing logical scalar.";
            }
            else group.Issue = "The grouping .drop declaration is not a logical scalar.";
          }
        }
        else group.Issue = "Modern grouping requires one list .rows column.";
      }
      else group.Issue = "Modern groups are not an established data frame.";
      frame.Groups.Add( group );
    }
    if ( frame.Attributes.Values.TryGetValue( "indices", out var indices ) )
    {
      RGroupingPlan group = new()
      {
        Layout = RGroupingLayout.Legacy,
        Source = indices,
        Rows = indices,
        Base = 0,
      };
      // A duplicate of any of indices, labels or vars counts as a conflict.
      if ( frame.Attributes.Conflicts.Overlaps( [ "indices", "labels", "vars" ] ) )
        group.Issue = "Conflicting historical grouping attributes are preserved without choosing one.";
      var rows = Index.Get( Index.Resolve( indices ) );
      if ( rows.Type != 19 )
        group.Issue = "Historical grouping indices are not a list.";
      group.Count = rows.Length;
      if ( frame.Attributes.Values.TryGetValue( "labels", out var labels )
        && FrameIndexes.TryGetValue( Index.Resolve( labels ), out var labelFrame ) )
      {
        group.KeyFrame = labelFrame;
        // Every label frame column is a key, and the label frame's row count must match the number
        // of index lists.
        group.KeyColumns = Enumerable.Range( 0, (int)Index.Get( Frames[ labelFrame ].Id ).Length ).ToArray();
        if ( Frames[ labelFrame ].Rows != group.Count )
          group.Issue = "Historical grouping labels and index lists have different group counts.";
      }
      else group.Issue = "Historical grouping has no established labels frame.";
      if ( frame.Attributes.Values.TryGetValue( "vars", out var vars ) )
        try
        {
          var names = Index.Get( Index.Resolve( vars ) );
          // vars is only checked, not kept: character names must decode, and a list must hold
          // resolvable symbols.
          if ( names.Type == 16 )
            await StringsAsync( vars, accessor, token ).ConfigureAwait( false );
          // plyr historically writes grouping variable names as symbols.
          else if ( names.Type == 19 )
          {
            for ( long key = 0; key < names.Length; key++ )
              if ( await SymbolAsync( Index.Edge( names.Children, key ), accessor, token ).ConfigureAwait( false ) is null )
                group.Issue = "Historical vars must contain resolved symbols or character names.";
          }
          else group.Issue = "Historical vars must be a character vector or symbol list.";
        }
        catch ( Exception e ) when ( e is NotSupportedException or DecoderFallbackException )
        { group.Issue = e.Message; }
      else group.Issue = "Historical grouping has no vars declaration.";
      frame.Groups.Add( group );
    }
    if ( frame.Groups.Count > 1 )
      frame.Diagnostics.Add( new( "MixedGroupingProfiles", "Modern and historical grouping are preserved independently; select a profile explicitly.", Index.Get( frame.Id ).Offset ) );
    // Membership checks run only for plans without an issue, so Rows is known to name a list.
    foreach ( var current in frame.Groups )
    {
      RGroupingPlan group = current;
      if ( group.Issue is null )
      {
        var keys = Index.Get( Index.Resolve( group.Rows ) );
        for ( long key = 0; key < keys.Length; key++ )
        {
          // Each membership vector is planned in Native mode and must be an integer kind with no
          // issue, which also admits compact integer sequences.
          var members = await PlanAsync( Index.Edge( keys.Children, key ), RInterpretation.Native, accessor, [ ], token ).ConfigureAwait( false );
          if ( members.Kind is not RColumnKind.Integer || members.Issue is not null )
          { group.Issue = "Grouping membership must contain nonmissing integer vectors."; break; }
          for ( long member = 0; member < members.Size; member++ )
          {
            if ( ( member & 1023 ) == 0 )
              token.ThrowIfCancellationRequested();
            // Each row reference minus Base must fall between 0 and Rows - 1; with Base 1 and 5
            // rows, the values 1 to 5 pass, while 0, 6 and NA (int.MinValue) fail.
            var raw = members.Sequence ? checked( (long)( members.First + members.Increment * member ) )
              : (int)await accessor.WordAsync( members.Node, member, 0, token ).ConfigureAwait( false );
            if ( raw < group.Base || raw - group.Base >= frame.Rows )
            {
              group.Issue = "Grouping membership contains a missing or out-of-bounds parent-row reference.";
              break;
            }
          }
          // MembershipCount totals the vector lengths across groups, with a checked sum.
          group.MembershipCount = checked( group.MembershipCount + members.Size );
        }
      }
    }
  }

  /// <summary>
  /// Releases the index, then the decompressed source when Source was replaced, then the temporary
  /// file, and finally the caller's source; the stream wrapper is disposed before the file behind
  /// it.
  /// </summary>
  public void Dispose()
  {
    Index.Dispose();
    if ( !ReferenceEquals( Source, _original ) )
      Source.Dispose();
    _expanded?.Dispose();
    _original.Dispose();
  }
}
