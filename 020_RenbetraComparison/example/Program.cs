// Builds two versions of a code list and prints what changed between them, as a caller of
// Renbetra.Comparison would: ItemComparer.Compare gives the change tree and its field changes.
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Comparison;

MultilingualString.CurrentCulture = "en";
IdentifiableBase.DefaultAgencyId = "int.example";
Guid codeListId = Guid.NewGuid();

CodeList Version(long version, params (string Value, string Label)[] codes)
{
    var codeList = new CodeList { Identifier = codeListId, Version = version };
    codeList.ItemName["en"] = version == 1 ? "Agreement" : "Agreement scale";
    foreach (var (value, label) in codes)
    {
        var category = new Category();
        category.Label["en"] = label;
        codeList.Codes.Add(new Code { Value = value, Category = category });
    }
    return codeList;
}

var oldList = Version(1, ("1", "Agree"), ("2", "Disagree"), ("8", "Don't know"));
var newList = Version(2, ("1", "Agree"), ("2", "Strongly disagree"), ("9", "Refused"));

ComparisonResult result = new ItemComparer().Compare(oldList, newList);

Console.WriteLine($"{result.OldItemId} -> {result.NewItemId}: {result.Root.Kind}");
foreach (FieldChange change in result.Root.FieldChanges)
{
    Console.WriteLine(change.Style == FieldChangeStyle.Options
        ? $"  {change.FieldName} ({change.Kind}):"
        : $"  {change.FieldName} ({change.Kind}): {change.OldValue} -> {change.NewValue}");
    foreach (OptionChange option in change.OptionChanges)
    {
        Console.WriteLine($"    {option.Kind} {option.Value}: {option.OldLabel} -> {option.NewLabel}");
    }
}
