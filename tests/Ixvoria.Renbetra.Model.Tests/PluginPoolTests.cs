using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Tests;

public class PluginPoolTests
{
    /// <summary>
    /// Registers this assembly as a plug-in before any pool is built, as a host does with its
    /// own assemblies.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterPlugins()
    {
        Bootstrapper.AssembliesForCatalog.Add(typeof(PluginPoolTests).Assembly);
    }

    [Fact]
    public void PoolsLoadTheFormattersAndIndexersPresent()
    {
        Assert.Contains(ItemFormatPool.Instance.ItemFormatters, x => x is MaterialFormatter);
        Assert.IsType<MaterialFormatter>(ItemFormatPool.Instance.GetFormatterForType(OtherMaterial.OtherMaterialItemType));
        Assert.Equal("Other Material", ItemFormatPool.Instance.GetLabelForItemType(OtherMaterial.OtherMaterialItemType));
        Assert.Null(ItemFormatPool.Instance.GetLabelForItemType(Guid.NewGuid()));

        Assert.Contains(ItemIndexerPool.Instance.ItemIndexers, x => x.Name == "Material indexer");
    }

    [Export(typeof(IItemFormatter))]
    public sealed class MaterialFormatter : IItemFormatter
    {
        public bool SupportsItem(Guid itemType) => itemType == OtherMaterial.OtherMaterialItemType;
        public List<Guid> SupportedItems() => new() { OtherMaterial.OtherMaterialItemType };
        public string GetLabelForItemType(Guid itemType) => "Other Material";
        public string GetPluralLabelForItemType(Guid type) => "Other Materials";
        public string GetEnglishPluralLabelForItemType(Guid itemType) => "Other Materials";
        public string GetRepresentation(IVersionable item, Guid format = default) => throw new NotSupportedException();
        public IVersionable GetItem(Guid itemType, string representation, Collection<Note> itemNotes, ItemCache itemCache = null, Guid format = default) => throw new NotSupportedException();
        public Collection<ItemTextExtract> GetTextExtract(IVersionable item) => new();
        public Type GetTypeForItemType(Guid itemType) => typeof(OtherMaterial);
        public Guid[] GetReferencedTypes(Guid itemType) => Array.Empty<Guid>();
        public int GetSortOrder(Guid itemType) => 0;
        public bool GetImageNameForItemType16(Guid itemType, out string imageName) { imageName = null; return false; }
        public bool GetImageNameForItemType32(Guid itemType, out string imageName) { imageName = null; return false; }
    }

    [Export(typeof(IItemIndexer))]
    public sealed class MaterialIndexer : IItemIndexer
    {
        public bool SupportsItem(Guid itemType) => itemType == OtherMaterial.OtherMaterialItemType;
        public string Name => "Material indexer";
        public int Version => 1;
        public List<ItemIndexValue> IndexItem(IVersionable item) => new();
        public List<ItemIndexValue> IndexItemWithContext(RepositoryClientBase client, IVersionable item) => new();
        public List<DeclaredField> GetDeclaredFields() => new();
    }
}
