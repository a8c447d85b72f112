/*
 * Registers a rule action, exported through MEF as an IActionType, that sends an email through
 * MailKit using settings read from the action's data. Process reads each setting and starts
 * Email.SendEmailAsync without awaiting it. It also passes a callback that runs the configured
 * automation command. The send runs in the background via FireAndForget, so Process returns before
 * the message goes out, and the command runs only after a successful send.
 */
using Samba.Modules.Email.Util;
using Samba.Services;
using Samba.Services.Common;
using System.ComponentModel.Composition;

namespace Samba.Modules.Email
{
    // ReSharper disable UnusedMember.Global
    [Export(typeof(IActionType))]
    public class SendEmailMailKit : ActionType
    {
        /// <summary>
        /// Injected service that the callback uses to run the automation command once the email has
        /// been sent.
        /// </summary>
        private readonly ICommandExecutionService _automationCommandService;

        [ImportingConstructor]
        public SendEmailMailKit(ICommandExecutionService automationCommandService)
        {
            _automationCommandService = automationCommandService;
        }

        protected override string GetActionKey()
        {
            return "SendEmailMailKit";
        }

        protected override string GetActionName()
        {
            return "Send Email (MailKit)";
        }

        protected override object GetDefaultData()
        {
            // Template of the settings this action exposes. The property names must match the keys
            // Process reads, including AccountEmailAdddress as spelled.
            return new
            {
                AccountEmailAdddress = "", Password = "",
                SMTPServerAddress = "", SMTPPort = "", UseSSL = false,
                RecipientAddress = "", CC = "", BCC = "",
                FromAddressOverride = "", Subject = "", MessageBody = "", MessageBodyIsHTML = false,
                AttachmentFileName = "", DeleteAttachmentAfterSending = false,
                AutomationCommandName = "", AutomationCommandValue = ""
            };
        }

        public override void Process(ActionData actionData, RuleExecutionContext context)
        {
            string accountEmailAddress = actionData.GetAsString("AccountEmailAdddress");
            string password = actionData.GetAsString("Password");
            string smtpServerAddress = actionData.GetAsString("SMTPServerAddress");
            int smtpPort = actionData.GetAsInteger("SMTPPort");
            bool useSSL = actionData.GetAsBoolean("UseSSL", false);
            string recipientAddress = actionData.GetAsString("RecipientAddress");
            string cc = actionData.GetAsString("CC");
            string bcc = actionData.GetAsString("BCC");
            string fromAddressOverride = actionData.GetAsString("FromAddressOverride");
            string subject = actionData.GetAsString("Subject");
            string messageBody = actionData.GetAsString("MessageBody");
            bool messageBodyIsHTML = actionData.GetAsBoolean("MessageBodyIsHTML", false);
            string attachmentFileName = actionData.GetAsString("AttachmentFileName");
            bool deleteAttachmentAfterSending = actionData.GetAsBoolean("DeleteAttachmentAfterSending", false);
            // Captured now, together with the command name and value, so the callback uses these
            // values when it runs later on the send's continuation.
            AppState appState = actionData.AppState;
            string automationCommandName = actionData.GetAsString("AutomationCommandName");
            string automationCommandValue = actionData.GetAsString("AutomationCommandValue");
            // Not awaited. Errors inside the send's try block are logged by SendEmailAsync itself,
            // and any exception escaping it faults the task, which FireAndForget logs.
            Util.Email.SendEmailAsync(accountEmailAddress, password, smtpServerAddress, smtpPort, useSSL,
                recipientAddress, cc, bcc, fromAddressOverride, subject, 
                messageBody, messageBodyIsHTML, attachmentFileName, deleteAttachmentAfterSending,
                () => ExecuteAutomationCommand(appState, automationCommandName, automationCommandValue))
                .FireAndForget();
        }

        private void ExecuteAutomationCommand(AppState appState, string automationCommandName, string automationCommandValue)
        {
            // An empty or null command name means no command was configured, so nothing runs after
            // sending.
            if (!string.IsNullOrEmpty(automationCommandName)) _automationCommandService.ExecuteAutomationCommand(appState, automationCommandName, automationCommandValue, null, false);
        }
    }
}
