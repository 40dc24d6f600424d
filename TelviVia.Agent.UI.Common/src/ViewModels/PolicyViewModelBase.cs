/*
 * Holds the texts that PolicyWindow binds to and records the user's choice; both commands close
 * the window.
 */
using ReactiveUI;
using TelviVia.Agent.UI.Common.Views;

namespace TelviVia.Agent.UI.Common.ViewModels;

/// <summary>
/// Terms and conditions shown by PolicyWindow. The caller reads UserAcceptedPolicy once the window
/// has closed.
/// </summary>
public class PolicyViewModelBase : ReactiveObject
{
    private string _termsAndConditionsTitle;
    private string _termsAndConditionsText;

    public string TermsAndConditionsTitle
    {
        get => _termsAndConditionsTitle;
        set => this.RaiseAndSetIfChanged(ref _termsAndConditionsTitle, value);
    }

    public string TermsAndConditionsText
    {
        get => _termsAndConditionsText;
        set => this.RaiseAndSetIfChanged(ref _termsAndConditionsText, value);
    }

    /// <summary>
    /// Must be set before either command runs, because both call Close on it.
    /// </summary>
    public PolicyWindow PolicyWindow { get; set; }

    public bool UserAcceptedPolicy { get; set; }

    public void AcceptCommand()
    {
        // Set before Close, so anyone waiting for the window to close already sees true.
        // Declining, or closing the window some other way, leaves it false.
        UserAcceptedPolicy = true;
        PolicyWindow.Close();
    }

    public void DeclineCommand()
    {
        PolicyWindow.Close();
    }
}
