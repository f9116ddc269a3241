// An editor command as a designer add-in writes it: it reads its settings, looks at the item and
// answers with the change requests the item grain is to apply. The requests are then sent the way
// the server sends them, through Orleans' serializer.
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Orleans.Serialization;
using Renbetra.Designer.Grains.Dto;
using Renbetra.Designer.Interfaces;

MultilingualString.CurrentCulture = "en";
var variable = new Variable();
variable.ItemName["en"] = "hhsize";
variable.Label["en"] = "household size";

IConfiguration configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?> { ["Reviewer"] = "jdoe" })
    .Build();

IItemGrainEditorCommand command = new CapitalizeLabelCommand();
if (command.SupportedTypes.Contains(variable.ItemType) && command.CanEverExecute(variable, configuration))
{
    ItemGrainEditorCommandResult result = command.Execute(variable, configuration);
    Console.WriteLine($"{command.Name}: {result.MessageText}");

    var serializer = new ServiceCollection().AddSerializer().BuildServiceProvider().GetRequiredService<Serializer>();
    foreach (ChangeRequest request in result.ChangeRequests)
    {
        byte[] bytes = serializer.SerializeToArray(request);
        ChangeRequest received = serializer.Deserialize<ChangeRequest>(bytes);
        if (received.Update != null)
        {
            Console.WriteLine($"  set {received.Update.PropertyLocator} = {received.Update.Content} ({bytes.Length} bytes)");
        }
        if (received.UserIdUpdate != null)
        {
            Console.WriteLine($"  user id {received.UserIdUpdate.UserIdType} = {received.UserIdUpdate.Content} ({bytes.Length} bytes)");
        }
    }
}

/// <summary>Capitalizes an item's English label and records who asked for it.</summary>
class CapitalizeLabelCommand : IItemGrainEditorCommand
{
    public string Name => "Capitalize label";
    public string Category => "Tidy";
    public int Weight => 10;
    public Collection<Guid> SupportedTypes { get; } = new Collection<Guid> { DdiItemType.Variable, DdiItemType.QuestionItem };

    public bool CanEverExecute(IVersionable item, IConfiguration configuration) => item is DescribableBase;

    public ItemGrainEditorCommandResult Execute(IVersionable item, IConfiguration configuration)
    {
        var result = new ItemGrainEditorCommandResult();
        var label = ((DescribableBase)item).Label;
        string english = label.GetString("en");
        if (string.IsNullOrEmpty(english))
        {
            result.MessageText = "The item has no English label.";
            return result;
        }

        var newLabel = new MultilingualString(char.ToUpperInvariant(english[0]) + english[1..], "en");
        result.ChangeRequests.Add(new ChangeRequest { Update = new PropertySetterUpdate("Label", newLabel) });
        result.ChangeRequests.Add(new ChangeRequest { UserIdUpdate = new UserIdUpdate("reviewer", configuration["Reviewer"]) });
        result.IsSuccessful = true;
        result.MessageText = $"Label becomes \"{newLabel.GetString("en")}\".";
        return result;
    }
}
