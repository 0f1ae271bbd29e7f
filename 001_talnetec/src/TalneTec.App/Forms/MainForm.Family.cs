using TalneTec.Core;

namespace TalneTec.App;

public sealed partial class MainForm
{
    // ---- 4.5 Family ----

    private Card FamilyCard()
    {
        var (card, body) = NewCard();
        body.Controls.Add(Brand.Label(T("home.family", ("name", _ctx.Parent?.FamilyName ?? "")), Brand.Title));
        return new Card(card);
    }
}
