// Does the host program's part: composes the module through MEF, runs its SendEmailMailKit action with the
// Name=Value arguments given, and stays up while the send runs, until Enter is pressed.
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Samba.Modules.Email;
using Samba.Services;
using Samba.Services.Common;

var container = new CompositionContainer(new AssemblyCatalog(typeof(SendEmailMailKit).Assembly));
container.ComposeExportedValue<ICommandExecutionService>(new PrintingCommandService());
var actions = container.GetExportedValues<IActionType>();
foreach (var action in actions)
    Console.WriteLine($"{action.ActionKey}: {action.ActionName} ({string.Join(", ",
        action.DefaultData.GetType().GetProperties().Select(p => p.Name))})");

var actionData = new ActionData { AppState = new AppState() };
foreach (var parts in args.Select(arg => arg.Split('=', 2)))
    actionData.ParameterValues[parts[0]] = parts[1];
actions.Single(a => a.ActionKey == "SendEmailMailKit").Process(actionData, new RuleExecutionContext());
Console.WriteLine("Sending; press Enter to quit.");
Console.ReadLine();

class PrintingCommandService : ICommandExecutionService
{
    public void ExecuteAutomationCommand(AppState appState, string commandName, string commandValue,
        object dataObject, bool background) => Console.WriteLine($"Automation command: {commandName} = {commandValue}");
}
