// Stand-in for the SDM SDK (SDM.UI.Foundation, the parts that need no WPF): not SDM's code.
using System.Windows.Input;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;

namespace SDM.UI.Foundation.Localization
{
    /// <summary>No translation tables here: every text is its default.</summary>
    public static class Loc
    {
        public static string T(string key, string defaultText) => defaultText;
    }
}

namespace SDM.UI.Foundation.Dialogs
{
    public interface IFileDialogService
    {
        string? ShowSaveFileDialog(string title, string filter, string defaultFileName);
    }

    public static class DialogServiceExtensions
    {
        public static Task<IDialogResult> ShowConfirmAsync(this IDialogService dialogService, string message, string title)
        {
            var answer = new TaskCompletionSource<IDialogResult>();
            dialogService.ShowDialog("ConfirmDialog", new DialogParameters { ["title"] = title, ["message"] = message }, answer.SetResult);
            return answer.Task;
        }
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
    }

    /// <summary>A view model whose commands check the current user's permissions and write the security audit.</summary>
    public abstract class SecuredObservableObject : ObservableObject
    {
        protected readonly ISecurityService? _securityService;
        protected readonly ISecurityAuditService? _audit;
        private readonly IDialogService? _dialogService;

        protected SecuredObservableObject(
            ISecurityService? securityService,
            IEventAggregator eventAggregator,
            ISecurityAuditService? auditService,
            IDialogService? dialogService)
        {
            _securityService = securityService;
            _audit = auditService;
            _dialogService = dialogService;
        }

        /// <summary>Asks the user for a reason; no dialog service, a cancel or an empty answer is a refusal.</summary>
        protected bool RequestJustification(string permission, string action, out string justification)
        {
            string? answer = null;
            _dialogService?.ShowDialog("JustificationDialog", new DialogParameters { ["permission"] = permission, ["action"] = action },
                result => answer = result.Result == ButtonResult.OK ? result.Parameters.GetValueOrDefault("text") as string : null);
            justification = answer?.Trim() ?? string.Empty;
            return justification.Length > 0;
        }
    }

    /// <summary>A command that runs only while the current user holds <c>permission</c>.</summary>
    public class PermissionCommand : ICommand
    {
        private readonly ISecurityService? _securityService;
        private readonly string _permission;
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public PermissionCommand(ISecurityService? securityService, string permission, Action execute, Func<bool>? canExecute = null)
            : this(securityService, permission, _ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        protected PermissionCommand(ISecurityService? securityService, string permission, Action<object?> execute, Func<object?, bool>? canExecute)
        {
            _securityService = securityService;
            _permission = permission;
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
            => _securityService?.HasPermission(_permission) == true && (_canExecute?.Invoke(parameter) ?? true);

        public void Execute(object? parameter)
        {
            if (CanExecute(parameter)) _execute(parameter);
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A <see cref="PermissionCommand"/> that takes the item it acts on as its parameter.</summary>
    public sealed class PermissionCommand<T>(ISecurityService? securityService, string permission, Action<T> execute)
        : PermissionCommand(securityService, permission, parameter => execute((T)parameter!), parameter => parameter is T)
    {
    }

    public static class AsyncUi
    {
        /// <summary>Starts <paramref name="work"/> without waiting; a failure is traced under <paramref name="operationName"/>.</summary>
        public static void FireAndForget(Func<Task> work, string operationName)
        {
            Task task;
            try
            {
                task = work();
            }
            catch (Exception ex)
            {
                task = Task.FromException(ex);
            }
            task.ContinueWith(t => System.Diagnostics.Trace.TraceError($"[{operationName}] {t.Exception!.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public static class SaveOperationHelper
    {
        /// <summary>Runs the save, shows its outcome in the status text and a toast, and logs a failure.</summary>
        public static Task RunAsync(
            Action save,
            Func<string> successMessage,
            Func<Exception, string> failureMessage,
            Action<string> setStatus,
            IEventAggregator? toastService = null,
            ILogService? logger = null,
            Func<Exception, string>? logMessageFactory = null)
        {
            try
            {
                save();
                string text = successMessage();
                setStatus(text);
                toastService?.PublishToast(text, ToastLevel.Success);
            }
            catch (Exception ex)
            {
                string text = failureMessage(ex);
                setStatus(text);
                logger?.Error(logMessageFactory?.Invoke(ex) ?? text, ex);
                toastService?.PublishToast(text, ToastLevel.Error);
            }
            return Task.CompletedTask;
        }
    }
}
