using TalneTec.Core;

namespace TalneTec.App;

public sealed partial class MainForm
{
    // ---- 4.2 Sign-in and registration ----

    private Card LoginCard()
    {
        var (card, body) = NewCard();
        body.Controls.Add(Brand.Label(T("login.title"), Brand.Title));
        return new Card(card);
    }

    /// <summary>The re-authentication prompt ParentService.PasswordPrompt calls; null when cancelled.</summary>
    public string? AskPassword() => null;
}
