using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using Orleans;
using System.Collections.Generic;

namespace Renbetra.Designer.Grains.Dto
{
    /// <summary>
    /// Orleans surrogates for the model types that CustomFieldUpdate and QualityStatementItemUpdate
    /// carry (MultilingualString, CodeValue), so those types serialize without Orleans attributes
    /// of their own.
    /// </summary>
    [GenerateSerializer]
    public struct MultilingualStringSurrogate
    {
        [Id(0)]
        public Dictionary<string, Dictionary<string, string>> AudienceStrings;

        [Id(1)]
        public bool SupportsFormatting;
    }

    [RegisterConverter]
    public sealed class MultilingualStringSurrogateConverter : IConverter<MultilingualString, MultilingualStringSurrogate>
    {
        public MultilingualString ConvertFromSurrogate(in MultilingualStringSurrogate surrogate)
        {
            var value = new MultilingualString { SupportsFormatting = surrogate.SupportsFormatting };
            foreach (var audience in surrogate.AudienceStrings)
            {
                foreach (var text in audience.Value)
                {
                    value.SetString(text.Key, audience.Key, text.Value);
                }
            }
            return value;
        }

        public MultilingualStringSurrogate ConvertToSurrogate(in MultilingualString value) => new()
        {
            AudienceStrings = value.AudienceStrings,
            SupportsFormatting = value.SupportsFormatting
        };
    }

    [GenerateSerializer]
    public struct CodeValueSurrogate
    {
        [Id(0)] public string Value;
        [Id(1)] public string Language;
        [Id(2)] public string CodeListId;
        [Id(3)] public string CodeListName;
        [Id(4)] public string CodeListAgency;
        [Id(5)] public string CodeListVersion;
        [Id(6)] public string OtherValue;
        [Id(7)] public string CodeListUrn;
    }

    [RegisterConverter]
    public sealed class CodeValueSurrogateConverter : IConverter<CodeValue, CodeValueSurrogate>
    {
        public CodeValue ConvertFromSurrogate(in CodeValueSurrogate surrogate) => new()
        {
            Value = surrogate.Value,
            Language = surrogate.Language,
            CodeListId = surrogate.CodeListId,
            CodeListName = surrogate.CodeListName,
            CodeListAgency = surrogate.CodeListAgency,
            CodeListVersion = surrogate.CodeListVersion,
            OtherValue = surrogate.OtherValue,
            CodeListUrn = surrogate.CodeListUrn
        };

        public CodeValueSurrogate ConvertToSurrogate(in CodeValue value) => new()
        {
            Value = value.Value,
            Language = value.Language,
            CodeListId = value.CodeListId,
            CodeListName = value.CodeListName,
            CodeListAgency = value.CodeListAgency,
            CodeListVersion = value.CodeListVersion,
            OtherValue = value.OtherValue,
            CodeListUrn = value.CodeListUrn
        };
    }
}
