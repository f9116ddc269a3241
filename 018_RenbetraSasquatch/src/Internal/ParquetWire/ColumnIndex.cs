/*
 * Holds a column index as a Thrift struct and converts it to and from a Thrift protocol stream.
 * ReadAsync fills the properties from the wire, and WriteAsync emits them in field-ID order.
 * Fields 1 to 4 are required: the reader rejects a struct without them, and the writer always
 * emits the boundary order. Fields 5 to 8 are optional, and presence is tracked in the public
 * __isset flags, which their property setters turn on. Equals, GetHashCode and ToString follow the
 * same rule as the writer for deciding which optional fields count as present.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;
using Thrift.Transport;
using Thrift.Transport.Client;
using Thrift.Transport.Server;
using Thrift;
using Thrift.Collections;

namespace Renbetra.Sasquatch.Internal.ParquetWire
{
  /// <summary>
  /// Implements TBase, so other generated Thrift structs can read and write this one through the
  /// same ReadAsync and WriteAsync pair.
  /// </summary>
  internal class ColumnIndex : TBase
  {
    /// <summary>
    /// Backing fields for the four optional lists. They are reached only through the properties
    /// below, so that every assignment also records presence in __isset.
    /// </summary>
    private List<long> _null_counts;
    private List<long> _repetition_level_histograms;
    private List<long> _definition_level_histograms;
    private List<long> _nan_counts;

    /// <summary>
    /// The required fields are plain auto-properties with no presence flag. Whether they are
    /// written or printed depends only on whether the reference is null.
    /// </summary>
    public List<bool> NullPages { get; set; }

    public List<byte[]> MinValues { get; set; }

    public List<byte[]> MaxValues { get; set; }

    /// <summary>
    /// A value type, so it can never be null. WriteAsync, GetHashCode and ToString always include
    /// it, and if it was never assigned they use the enum's default value of 0.
    /// </summary>
    public BoundaryOrder BoundaryOrder { get; set; }

    public List<long> NullCounts
    {
      get
      {
        return _null_counts;
      }
      // Setting the property turns the flag on even when the value is null. WriteAsync checks both
      // the flag and the reference, so an assigned null still omits the field.
      set
      {
        __isset.null_counts = true;
        this._null_counts = value;
      }
    }

    public List<long> RepetitionLevelHistograms
    {
      get
      {
        return _repetition_level_histograms;
      }
      set
      {
        __isset.repetition_level_histograms = true;
        this._repetition_level_histograms = value;
      }
    }

    public List<long> DefinitionLevelHistograms
    {
      get
      {
        return _definition_level_histograms;
      }
      set
      {
        __isset.definition_level_histograms = true;
        this._definition_level_histograms = value;
      }
    }

    public List<long> NanCounts
    {
      get
      {
        return _nan_counts;
      }
      set
      {
        __isset.nan_counts = true;
        this._nan_counts = value;
      }
    }


    /// <summary>
    /// Presence flags for fields 5 to 8. They are public and mutable, so a caller can reset a flag
    /// to false to leave a list out of writing, equality, hashing and printing while keeping the
    /// list object.
    /// </summary>
    public Isset __isset;
    public struct Isset
    {
      public bool null_counts;
      public bool repetition_level_histograms;
      public bool definition_level_histograms;
      public bool nan_counts;
    }

    /// <summary>
    /// Leaves every list null and every presence flag false. BoundaryOrder stays at its default
    /// until it is assigned or read.
    /// </summary>
    public ColumnIndex() {
    }

    /// <summary>
    /// Sets only the four required fields. The optional fields stay unset until their properties
    /// are assigned or ReadAsync fills them.
    /// </summary>
    public ColumnIndex(List<bool> null_pages, List<byte[]> min_values, List<byte[]> max_values, BoundaryOrder boundary_order) : this() {
      this.NullPages = null_pages;
      this.MinValues = min_values;
      this.MaxValues = max_values;
      this.BoundaryOrder = boundary_order;
    }

    public async global::System.Threading.Tasks.Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken)
    {
      // Raises the protocol's nesting depth before the struct is parsed, so that the protocol can
      // enforce its recursion limit on nested input. The matching decrement in the finally block
      // keeps the count balanced even when a read throws.
      iprot.IncrementRecursionDepth();
      try
      {
        // Local flags that record which required fields actually arrived. They are checked only
        // after the whole struct has been consumed.
        bool isset_null_pages = false;
        bool isset_min_values = false;
        bool isset_max_values = false;
        bool isset_boundary_order = false;
        TField field;
        await iprot.ReadStructBeginAsync(cancellationToken);
        while (true)
        {
          // Reads field headers until the Stop marker. Fields can arrive in any order, and each
          // one is dispatched by ID.
          field = await iprot.ReadFieldBeginAsync(cancellationToken);
          if (field.Type == TType.Stop) {
            break;
          }
          switch (field.ID)
          {
            case 1:
              // A field whose ID is known but whose wire type is not a list is skipped rather than
              // treated as an error, and its required flag stays false.
              if (field.Type == TType.List) {
                {
                  TList _list246 = await iprot.ReadListBeginAsync(cancellationToken);
                  // The list's capacity comes from the count declared in the header, and elements
                  // are then added one by one. If field 1 appears twice, the second list replaces
                  // the first.
                  NullPages = new List<bool>(TProtocolUtil.PreallocSize(_list246.Count));
                  for( int _i247 = 0; _i247 < _list246.Count; ++_i247)
                  {
                    bool _elem249;
                    _elem249 = await iprot.ReadBoolAsync(cancellationToken);
                    NullPages.Add(_elem249);
                  }
                  await iprot.ReadListEndAsync(cancellationToken);
                }
                // Marked present only after the whole list, including its end marker, has been
                // consumed.
                isset_null_pages = true;
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 2:
              if (field.Type == TType.List) {
                {
                  TList _list250 = await iprot.ReadListBeginAsync(cancellationToken);
                  MinValues = new List<byte[]>(TProtocolUtil.PreallocSize(_list250.Count));
                  for( int _i251 = 0; _i251 < _list250.Count; ++_i251)
                  {
                    byte[] _elem253;
                    // Each element is read as raw bytes, so min and max values stay opaque byte
                    // arrays with no decoding here.
                    _elem253 = await iprot.ReadBinaryAsync(cancellationToken);
                    MinValues.Add(_elem253);
                  }
                  await iprot.ReadListEndAsync(cancellationToken);
                }
                isset_min_values = true;
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 3:
              if (field.Type == TType.List) {
                {
                  TList _list254 = await iprot.ReadListBeginAsync(cancellationToken);
                  MaxValues = new List<byte[]>(TProtocolUtil.PreallocSize(_list254.Count));
                  for( int _i255 = 0; _i255 < _list254.Count; ++_i255)
                  {
                    byte[] _elem257;
                    _elem257 = await iprot.ReadBinaryAsync(cancellationToken);
                    MaxValues.Add(_elem257);
                  }
                  await iprot.ReadListEndAsync(cancellationToken);
                }
                isset_max_values = true;
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 4:
              if (field.Type == TType.I32) {
                // The raw i32 is cast straight to the enum with no range check. A number with no
                // named member is kept as that number.
                BoundaryOrder = (BoundaryOrder)await iprot.ReadI32Async(cancellationToken);
                isset_boundary_order = true;
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 5:
              if (field.Type == TType.List) {
                {
                  TList _list258 = await iprot.ReadListBeginAsync(cancellationToken);
                  // Assigns through the property setter, which turns on __isset.null_counts. That
                  // is how the optional fields 5 to 8 record presence when read, since they have
                  // no local flag.
                  NullCounts = new List<long>(TProtocolUtil.PreallocSize(_list258.Count));
                  for( int _i259 = 0; _i259 < _list258.Count; ++_i259)
                  {
                    long _elem261;
                    _elem261 = await iprot.ReadI64Async(cancellationToken);
                    NullCounts.Add(_elem261);
                  }
                  await iprot.ReadListEndAsync(cancellationToken);
                }
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 6:
              if (field.Type == TType.List) {
                {
                  TList _list262 = await iprot.ReadListBeginAsync(cancellationToken);
                  // Same pattern as field 5. The setter marks the list present even if it is
                  // empty.
                  RepetitionLevelHistograms = new List<long>(TProtocolUtil.PreallocSize(_list262.Count));
                  for( int _i263 = 0; _i263 < _list262.Count; ++_i263)
                  {
                    long _elem265;
                    _elem265 = await iprot.ReadI64Async(cancellationToken);
                    RepetitionLevelHistograms.Add(_elem265);
                  }
                  await iprot.ReadListEndAsync(cancellationToken);
                }
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 7:
              if (field.Type == TType.List) {
                {
                  TList _list266 = await iprot.ReadListBeginAsync(cancellationToken);
                  DefinitionLevelHistograms = new List<long>(TProtocolUtil.PreallocSize(_list266.Count));
                  for( int _i267 = 0; _i267 < _list266.Count; ++_i267)
                  {
                    long _elem269;
                    _elem269 = await iprot.ReadI64Async(cancellationToken);
                    DefinitionLevelHistograms.Add(_elem269);
                  }
                  await iprot.ReadListEndAsync(cancellationToken);
                }
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 8:
              if (field.Type == TType.List) {
                {
                  TList _list270 = await iprot.ReadListBeginAsync(cancellationToken);
                  NanCounts = new List<long>(TProtocolUtil.PreallocSize(_list270.Count));
                  for( int _i271 = 0; _i271 < _list270.Count; ++_i271)
                  {
                    long _elem273;
                    _elem273 = await iprot.ReadI64Async(cancellationToken);
                    NanCounts.Add(_elem273);
                  }
                  await iprot.ReadListEndAsync(cancellationToken);
                }
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            // Field IDs outside 1 to 8 are skipped with their payload, so extra fields in the
            // stream do not stop the read.
            default: 
              await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              break;
          }

          // Each field, whether handled or skipped, is closed before the next header is read,
          // which keeps the protocol's field state in step.
          await iprot.ReadFieldEndAsync(cancellationToken);
        }

        await iprot.ReadStructEndAsync(cancellationToken);
        // The required checks run after ReadStructEnd. For example, a struct carrying fields 1, 2
        // and 3 but no field 4 is read to its end and then fails with INVALID_DATA, while the
        // properties already assigned keep their values.
        if (!isset_null_pages)
          throw new TProtocolException(TProtocolException.INVALID_DATA);
        if (!isset_min_values)
          throw new TProtocolException(TProtocolException.INVALID_DATA);
        if (!isset_max_values)
          throw new TProtocolException(TProtocolException.INVALID_DATA);
        if (!isset_boundary_order)
          throw new TProtocolException(TProtocolException.INVALID_DATA);
      }
      finally
      {
        // Undoes the increment on every exit path, including the validation throws above.
        iprot.DecrementRecursionDepth();
      }
    }

    public async global::System.Threading.Tasks.Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken)
    {
      oprot.IncrementRecursionDepth();
      try
      {
        TStruct struc = new TStruct("ColumnIndex");
        await oprot.WriteStructBeginAsync(struc, cancellationToken);
        // A single TField instance is reused for every field header below. Name, type and ID are
        // overwritten before each WriteFieldBeginAsync call.
        TField field = new TField();
        // The required lists are emitted only when non-null. The write itself checks no presence
        // flag for fields 1 to 3.
        if (NullPages != null) {
          field.Name = "null_pages";
          field.Type = TType.List;
          field.ID = 1;
          await oprot.WriteFieldBeginAsync(field, cancellationToken);
          {
            // The list header carries the element type and count before the elements, and readers
            // rely on that count to know how many values follow.
            await oprot.WriteListBeginAsync(new TList(TType.Bool, NullPages.Count), cancellationToken);
            foreach (bool _iter274 in NullPages)
            {
              await oprot.WriteBoolAsync(_iter274, cancellationToken);
            }
            await oprot.WriteListEndAsync(cancellationToken);
          }
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        if (MinValues != null) {
          field.Name = "min_values";
          field.Type = TType.List;
          field.ID = 2;
          await oprot.WriteFieldBeginAsync(field, cancellationToken);
          {
            // Binary elements use the String wire type, which is the type ReadBinaryAsync consumes
            // on the read side.
            await oprot.WriteListBeginAsync(new TList(TType.String, MinValues.Count), cancellationToken);
            foreach (byte[] _iter275 in MinValues)
            {
              await oprot.WriteBinaryAsync(_iter275, cancellationToken);
            }
            await oprot.WriteListEndAsync(cancellationToken);
          }
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        if (MaxValues != null) {
          field.Name = "max_values";
          field.Type = TType.List;
          field.ID = 3;
          await oprot.WriteFieldBeginAsync(field, cancellationToken);
          {
            await oprot.WriteListBeginAsync(new TList(TType.String, MaxValues.Count), cancellationToken);
            foreach (byte[] _iter276 in MaxValues)
            {
              await oprot.WriteBinaryAsync(_iter276, cancellationToken);
            }
            await oprot.WriteListEndAsync(cancellationToken);
          }
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        // Written unconditionally, unlike the other fields, because the enum cannot be null.
        field.Name = "boundary_order";
        field.Type = TType.I32;
        field.ID = 4;
        await oprot.WriteFieldBeginAsync(field, cancellationToken);
        await oprot.WriteI32Async((int)BoundaryOrder, cancellationToken);
        await oprot.WriteFieldEndAsync(cancellationToken);
        // An optional list is written only when it is both non-null and flagged. Reading and then
        // writing the same struct reproduces fields 5 to 8 exactly as they arrived.
        if (NullCounts != null && __isset.null_counts) {
          field.Name = "null_counts";
          field.Type = TType.List;
          field.ID = 5;
          await oprot.WriteFieldBeginAsync(field, cancellationToken);
          {
            await oprot.WriteListBeginAsync(new TList(TType.I64, NullCounts.Count), cancellationToken);
            foreach (long _iter277 in NullCounts)
            {
              await oprot.WriteI64Async(_iter277, cancellationToken);
            }
            await oprot.WriteListEndAsync(cancellationToken);
          }
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        if (RepetitionLevelHistograms != null && __isset.repetition_level_histograms) {
          field.Name = "repetition_level_histograms";
          field.Type = TType.List;
          field.ID = 6;
          await oprot.WriteFieldBeginAsync(field, cancellationToken);
          {
            await oprot.WriteListBeginAsync(new TList(TType.I64, RepetitionLevelHistograms.Count), cancellationToken);
            foreach (long _iter278 in RepetitionLevelHistograms)
            {
              await oprot.WriteI64Async(_iter278, cancellationToken);
            }
            await oprot.WriteListEndAsync(cancellationToken);
          }
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        if (DefinitionLevelHistograms != null && __isset.definition_level_histograms) {
          field.Name = "definition_level_histograms";
          field.Type = TType.List;
          field.ID = 7;
          await oprot.WriteFieldBeginAsync(field, cancellationToken);
          {
            await oprot.WriteListBeginAsync(new TList(TType.I64, DefinitionLevelHistograms.Count), cancellationToken);
            foreach (long _iter279 in DefinitionLevelHistograms)
            {
              await oprot.WriteI64Async(_iter279, cancellationToken);
            }
            await oprot.WriteListEndAsync(cancellationToken);
          }
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        if (NanCounts != null && __isset.nan_counts) {
          field.Name = "nan_counts";
          field.Type = TType.List;
          field.ID = 8;
          await oprot.WriteFieldBeginAsync(field, cancellationToken);
          {
            await oprot.WriteListBeginAsync(new TList(TType.I64, NanCounts.Count), cancellationToken);
            foreach (long _iter280 in NanCounts)
            {
              await oprot.WriteI64Async(_iter280, cancellationToken);
            }
            await oprot.WriteListEndAsync(cancellationToken);
          }
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        // The Stop marker ends the field sequence. The reader's loop breaks on it.
        await oprot.WriteFieldStopAsync(cancellationToken);
        await oprot.WriteStructEndAsync(cancellationToken);
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Two instances are equal when their required fields match and their optional fields agree on
    /// both presence and content.
    /// </summary>
    public override bool Equals(object that) {
      if (!(that is ColumnIndex other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // An optional list is compared only when its flag is set, and both sides must have the same
      // flag. Two objects holding different NullCounts lists are still equal if both have
      // __isset.null_counts false.
      return TCollections.Equals(NullPages, other.NullPages)
        && TCollections.Equals(MinValues, other.MinValues)
        && TCollections.Equals(MaxValues, other.MaxValues)
        && System.Object.Equals(BoundaryOrder, other.BoundaryOrder)
        && ((__isset.null_counts == other.__isset.null_counts) && ((!__isset.null_counts) || (TCollections.Equals(NullCounts, other.NullCounts))))
        && ((__isset.repetition_level_histograms == other.__isset.repetition_level_histograms) && ((!__isset.repetition_level_histograms) || (TCollections.Equals(RepetitionLevelHistograms, other.RepetitionLevelHistograms))))
        && ((__isset.definition_level_histograms == other.__isset.definition_level_histograms) && ((!__isset.definition_level_histograms) || (TCollections.Equals(DefinitionLevelHistograms, other.DefinitionLevelHistograms))))
        && ((__isset.nan_counts == other.__isset.nan_counts) && ((!__isset.nan_counts) || (TCollections.Equals(NanCounts, other.NanCounts))));
    }

    /// <summary>
    /// Mixes in each present member in a fixed order: multiply by 397, then add the member's hash.
    /// Starting from 157, a first member hashing to 5 gives 157 * 397 + 5 = 62334. The unchecked
    /// block lets larger values wrap around instead of throwing.
    /// </summary>
    public override int GetHashCode() {
      int hashcode = 157;
      unchecked {
        if (NullPages != null) {
          hashcode = (hashcode * 397) + TCollections.GetHashCode(NullPages);
        }
        if (MinValues != null) {
          hashcode = (hashcode * 397) + TCollections.GetHashCode(MinValues);
        }
        if (MaxValues != null) {
          hashcode = (hashcode * 397) + TCollections.GetHashCode(MaxValues);
        }
        // Always mixed in, matching Equals, which always compares BoundaryOrder.
        hashcode = (hashcode * 397) + BoundaryOrder.GetHashCode();
        // The optional lists count only when they are non-null and flagged. This is the same
        // condition WriteAsync uses.
        if (NullCounts != null && __isset.null_counts) {
          hashcode = (hashcode * 397) + TCollections.GetHashCode(NullCounts);
        }
        if (RepetitionLevelHistograms != null && __isset.repetition_level_histograms) {
          hashcode = (hashcode * 397) + TCollections.GetHashCode(RepetitionLevelHistograms);
        }
        if (DefinitionLevelHistograms != null && __isset.definition_level_histograms) {
          hashcode = (hashcode * 397) + TCollections.GetHashCode(DefinitionLevelHistograms);
        }
        if (NanCounts != null && __isset.nan_counts) {
          hashcode = (hashcode * 397) + TCollections.GetHashCode(NanCounts);
        }
      }
      return hashcode;
    }

    /// <summary>
    /// Builds a readable dump using the same presence rules as WriteAsync. Each present member is
    /// appended with a leading ", " separator, including the first one.
    /// </summary>
    public override string ToString() {
      var __sb = new StringBuilder("ColumnIndex(");
      if (NullPages != null) {
        __sb.Append(", NullPages: ");
        NullPages.ToString(__sb);
      }
      if (MinValues != null) {
        __sb.Append(", MinValues: ");
        MinValues.ToString(__sb);
      }
      if (MaxValues != null) {
        __sb.Append(", MaxValues: ");
        MaxValues.ToString(__sb);
      }
      __sb.Append(", BoundaryOrder: ");
      // Uses the Thrift StringBuilder extension, so the enum's text is appended directly into
      // __sb.
      BoundaryOrder.ToString(__sb);
      if (NullCounts != null && __isset.null_counts) {
        __sb.Append(", NullCounts: ");
        NullCounts.ToString(__sb);
      }
      if (RepetitionLevelHistograms != null && __isset.repetition_level_histograms) {
        __sb.Append(", RepetitionLevelHistograms: ");
        RepetitionLevelHistograms.ToString(__sb);
      }
      if (DefinitionLevelHistograms != null && __isset.definition_level_histograms) {
        __sb.Append(", DefinitionLevelHistograms: ");
        DefinitionLevelHistograms.ToString(__sb);
      }
      if (NanCounts != null && __isset.nan_counts) {
        __sb.Append(", NanCounts: ");
        NanCounts.ToString(__sb);
      }
      // Closes the parenthesis opened in the initial "ColumnIndex(" text.
      __sb.Append(')');
      return __sb.ToString();
    }

  }

}
