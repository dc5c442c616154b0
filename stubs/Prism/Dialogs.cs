// Stand-in for Prism (Prism.Dialogs): not Prism's code. Only what the plug-in and the SDM stand-in call.
namespace Prism.Dialogs;

/// <summary>
/// Only None, OK and Cancel exist in this stub. Prism's ButtonResult also has Abort, Retry, Ignore,
/// Yes and No.
/// </summary>
public enum ButtonResult
{
    None,
    OK,
    Cancel
}

public sealed class DialogParameters : Dictionary<string, object?>
{
}

public interface IDialogResult
{
    ButtonResult Result { get; }
    DialogParameters Parameters { get; }
}

public sealed record DialogResult(ButtonResult Result, DialogParameters Parameters) : IDialogResult;

public interface IDialogService
{
    void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback);
}
