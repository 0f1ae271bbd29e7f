using TalneTec.Core;

namespace TalneTec.App;

public sealed partial class MainForm
{
    // ---- 4.3 Pairing ----

    private Card PairingCard()
    {
        var (card, body) = NewCard();
        body.Controls.Add(Brand.Label(T("pair.title"), Brand.Title));
        return new Card(card);
    }

    // ---- 4.4 Child ----

    private Card ChildCard()
    {
        var (card, body) = NewCard();
        body.Controls.Add(Brand.Label(T("child.title"), Brand.Title));
        return new Card(card);
    }
}
