/*
 * Converts an object holding two optional byte arrays and an optional flag to and from a Thrift
 * struct with field IDs 1, 2 and 3. Each setter records presence in __isset. Reading, writing,
 * equality, hashing and text output all use those flags, so unassigned fields are neither
 * serialized nor compared. Because ReadAsync assigns through the setters, each decoded field ends
 * up marked present.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thrift;
using Thrift.Collections;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;
using Thrift.Transport;
using Thrift.Transport.Client;
using Thrift.Transport.Server;
using Thrift.Processor;


#nullable disable                // suppress C# 8.0 nullable contextual warnings in this file only

namespace Renbetra.Sasquatch.Internal.ParquetWire
{
  internal class AesGcmV1 : TBase, TUnionBase
  {
    private byte[] _aad_prefix;
    private byte[] _aad_file_unique;
    private bool _supply_aad_prefix;

    /// <summary>
    /// Presence flags, one per field. Within the class they only change from false to true, and
    /// only through the property setters.
    /// </summary>
    public Isset __isset;
    public struct Isset
    {
      public bool aad_prefix;
      public bool aad_file_unique;
      public bool supply_aad_prefix;
    }

    public AesGcmV1()
    {
    }

    public byte[] AadPrefix
    {
      get
      {
        return this._aad_prefix;
      }
      set
      {
        // Even a null assignment marks the field present. WriteAsync will skip the null array, but
        // Equals compares it as a set field.
        this.__isset.aad_prefix = true;
        this._aad_prefix = value;
      }
    }

    public byte[] AadFileUnique
    {
      get
      {
        return this._aad_file_unique;
      }
      set
      {
        this.__isset.aad_file_unique = true;
        this._aad_file_unique = value;
      }
    }

    public bool SupplyAadPrefix
    {
      get
      {
        return this._supply_aad_prefix;
      }
      set
      {
        this.__isset.supply_aad_prefix = true;
        this._supply_aad_prefix = value;
      }
    }

    /// <summary>
    /// Decodes one struct from iprot, which must sit at the struct's start, reading fields until
    /// the Stop marker appears.
    /// </summary>
    public async Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken)
    {
      // The finally block undoes this increment, so the protocol's depth counter is restored
      // whether the read succeeds, fails or is cancelled.
      iprot.IncrementRecursionDepth();
      try
      {
        TField field;
        await iprot.ReadStructBeginAsync(cancellationToken);
        while (true)
        {
          field = await iprot.ReadFieldBeginAsync(cancellationToken);
          if (field.Type == TType.Stop)
          {
            break;
          }

          switch (field.ID)
          {
            case 1:
              // If field 1 has any type other than binary string, its payload is skipped and
              // AadPrefix keeps its earlier value and flag.
              if (field.Type == TType.String)
              {
                AadPrefix = await iprot.ReadBinaryAsync(cancellationToken);
              }
              else
              {
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 2:
              if (field.Type == TType.String)
              {
                AadFileUnique = await iprot.ReadBinaryAsync(cancellationToken);
              }
              else
              {
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            case 3:
              if (field.Type == TType.Bool)
              {
                SupplyAadPrefix = await iprot.ReadBoolAsync(cancellationToken);
              }
              else
              {
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            // Fields with unrecognized IDs are skipped, so extra fields in the input do not break
            // decoding.
            default: 
              await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              break;
          }

          await iprot.ReadFieldEndAsync(cancellationToken);
        }

        await iprot.ReadStructEndAsync(cancellationToken);
      }
      finally
      {
        iprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Emits only fields marked present. A present but null array is left out, and the flag field
    /// is written whenever it is marked, including a false value.
    /// </summary>
    public async Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken)
    {
      oprot.IncrementRecursionDepth();
      try
      {
        var tmp279 = new TStruct("AesGcmV1");
        await oprot.WriteStructBeginAsync(tmp279, cancellationToken);
        // The same TField object serves every field; its name, type and ID are reassigned before
        // each write.
        var tmp280 = new TField();
        if ((AadPrefix != null) && __isset.aad_prefix)
        {
          tmp280.Name = "aad_prefix";
          tmp280.Type = TType.String;
          tmp280.ID = 1;
          await oprot.WriteFieldBeginAsync(tmp280, cancellationToken);
          await oprot.WriteBinaryAsync(AadPrefix, cancellationToken);
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        if ((AadFileUnique != null) && __isset.aad_file_unique)
        {
          tmp280.Name = "aad_file_unique";
          tmp280.Type = TType.String;
          tmp280.ID = 2;
          await oprot.WriteFieldBeginAsync(tmp280, cancellationToken);
          await oprot.WriteBinaryAsync(AadFileUnique, cancellationToken);
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        if (__isset.supply_aad_prefix)
        {
          tmp280.Name = "supply_aad_prefix";
          tmp280.Type = TType.Bool;
          tmp280.ID = 3;
          await oprot.WriteFieldBeginAsync(tmp280, cancellationToken);
          await oprot.WriteBoolAsync(SupplyAadPrefix, cancellationToken);
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        // Writes the Stop marker that ends ReadAsync's field loop on the reading side.
        await oprot.WriteFieldStopAsync(cancellationToken);
        await oprot.WriteStructEndAsync(cancellationToken);
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Equality needs matching presence flags for all three fields and equal values for those
    /// present. Values held behind an unset flag are ignored.
    /// </summary>
    public override bool Equals(object that)
    {
      if (!(that is AesGcmV1 other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return ((__isset.aad_prefix == other.__isset.aad_prefix) && ((!__isset.aad_prefix) || (TCollections.Equals(AadPrefix, other.AadPrefix))))
        && ((__isset.aad_file_unique == other.__isset.aad_file_unique) && ((!__isset.aad_file_unique) || (TCollections.Equals(AadFileUnique, other.AadFileUnique))))
        && ((__isset.supply_aad_prefix == other.__isset.supply_aad_prefix) && ((!__isset.supply_aad_prefix) || (System.Object.Equals(SupplyAadPrefix, other.SupplyAadPrefix))));
    }

    /// <summary>
    /// Seeds with 157 and, for each present field, computes hash * 397 + fieldHash with wraparound.
    /// A set but null array contributes nothing.
    /// </summary>
    public override int GetHashCode() {
      int hashcode = 157;
      unchecked {
        if((AadPrefix != null) && __isset.aad_prefix)
        {
          hashcode = (hashcode * 397) + (TCollections.GetHashCode(AadPrefix));
        }
        if((AadFileUnique != null) && __isset.aad_file_unique)
        {
          hashcode = (hashcode * 397) + (TCollections.GetHashCode(AadFileUnique));
        }
        if(__isset.supply_aad_prefix)
        {
          hashcode = (hashcode * 397) + SupplyAadPrefix.GetHashCode();
        }
      }
      return hashcode;
    }

    /// <summary>
    /// Yields text such as "AesGcmV1(AadFileUnique: ..., SupplyAadPrefix: ...)", naming only
    /// present fields.
    /// </summary>
    public override string ToString()
    {
      var tmp281 = new StringBuilder("AesGcmV1(");
      int tmp282 = 0;
      if((AadPrefix != null) && __isset.aad_prefix)
      {
        // Because the counter is checked before it grows, ", " is added before every present field
        // but the first.
        if(0 < tmp282++) { tmp281.Append(", "); }
        tmp281.Append("AadPrefix: ");
        ((object)AadPrefix).ToString(tmp281);
      }
      if((AadFileUnique != null) && __isset.aad_file_unique)
      {
        if(0 < tmp282++) { tmp281.Append(", "); }
        tmp281.Append("AadFileUnique: ");
        ((object)AadFileUnique).ToString(tmp281);
      }
      if(__isset.supply_aad_prefix)
      {
        if(0 < tmp282++) { tmp281.Append(", "); }
        tmp281.Append("SupplyAadPrefix: ");
        SupplyAadPrefix.ToString(tmp281);
      }
      tmp281.Append(')');
      return tmp281.ToString();
    }
  }

}
