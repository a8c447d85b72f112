// Stand-in for the host program's types that the module uses; the host itself is not rebuilt here.
using System;
using System.Collections.Generic;

namespace Samba.Infrastructure
{
    public static class ExceptionReporter
    {
        public static class Logger
        {
            public static void Log(string message) => Console.Error.WriteLine(message);

            public static void Log(Exception exception) => Console.Error.WriteLine(exception);
        }
    }
}

namespace Samba.Services
{
    public interface ICommandExecutionService
    {
        void ExecuteAutomationCommand(AppState appState, string commandName, string commandValue, object dataObject, bool background);
    }

    public class AppState
    {
    }
}

namespace Samba.Services.Common
{
    public interface IActionType
    {
        string ActionKey { get; }
        string ActionName { get; }
        object DefaultData { get; }
        void Process(ActionData actionData, RuleExecutionContext context);
    }

    public abstract class ActionType : IActionType
    {
        public string ActionKey => GetActionKey();
        public string ActionName => GetActionName();
        public object DefaultData => GetDefaultData();

        protected abstract string GetActionKey();
        protected abstract string GetActionName();
        protected abstract object GetDefaultData();
        public abstract void Process(ActionData actionData, RuleExecutionContext context);
    }

    public class ActionData
    {
        public Dictionary<string, string> ParameterValues { get; } = new Dictionary<string, string>();
        public AppState AppState { get; set; }

        public string GetAsString(string key) => ParameterValues.TryGetValue(key, out var value) ? value : "";

        public int GetAsInteger(string key) => int.TryParse(GetAsString(key), out var value) ? value : 0;

        public bool GetAsBoolean(string key, bool defaultValue) => bool.TryParse(GetAsString(key), out var value) ? value : defaultValue;
    }

    public class RuleExecutionContext
    {
    }
}
