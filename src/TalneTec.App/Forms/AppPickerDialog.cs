/*
 * Shows a modal picker that edits two separate app sets, blocked and allowed, and returns
 * whichever mode is active when saved. The tab buttons, search box, bulk buttons and check marks
 * all change the shared sets and mode variables, then call Fill to rebuild the visible list from
 * those sets. The Save button is enabled only while AppPickerRules.CanSave reports a change from
 * the starting snapshot. The result tuple is set only by a successful save, so closing or
 * cancelling returns null.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using TalneTec.Core;
using WinColor = System.Drawing.Color;
using WinFont = System.Drawing.Font;
using WinPoint = System.Drawing.Point;
using WinSize = System.Drawing.Size;

namespace TalneTec.App;

/// Hộp thoại chọn ứng dụng bị chặn hoặc được phép dùng.
/// BLOCKLIST (mặc định) = chặn những app được chọn; ALLOWLIST = chỉ những app được chọn mới được dùng.
/// Có tìm kiếm bỏ dấu, chọn/bỏ tất cả và gợi ý theo nhóm (bỏ qua app được bảo vệ);
/// Lưu hỏi xác nhận khi danh sách trống.
public static class AppPickerDialog
{
    /// <summary>
    /// Makes search ignore accents and case by splitting letters from their marks with FormD and
    /// dropping the marks. FormD does not split đ/Đ, so those are replaced explicitly; for example
    /// "Đường" becomes "duong".
    /// </summary>
    private static string Fold(string text)
    {
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Replace('đ', 'd').Replace('Đ', 'D').ToLowerInvariant();
    }

    public static (List<string>, List<string>, List<string>, string)? Show(IWin32Window? owner, string title, List<(string Id, string Label)> apps, IEnumerable<string> initialBlocklist, IEnumerable<string> initialAllowlist, string initialMode, string? warning)
    {
        // Any value other than the exact, case-sensitive "ALLOWLIST", including null, starts the
        // dialog in BLOCKLIST mode.
        var currentMode = initialMode == "ALLOWLIST" ? "ALLOWLIST" : "BLOCKLIST";
        // Both sets ignore case, so "Chrome" and "chrome" count as one entry.
        var blocklistSet = new HashSet<string>(initialBlocklist, StringComparer.OrdinalIgnoreCase);
        var allowlistSet = new HashSet<string>(initialAllowlist, StringComparer.OrdinalIgnoreCase);
        // Gives the set for the active tab; callers must call it again after currentMode changes.
        HashSet<string> Cur() => currentMode == "ALLOWLIST" ? allowlistSet : blocklistSet;
        var startMode = currentMode;
        // These copies are taken before any edit, so Dirty compares the current state against the
        // state the dialog opened with.
        var startBlocked = blocklistSet.ToList();
        var startAllowed = allowlistSet.ToList();
        bool Dirty() => AppPickerRules.CanSave(apps.Count > 0, startMode, startBlocked, startAllowed, currentMode, blocklistSet, allowlistSet);

        // Sorts once by label in the current culture; Fill filters this list but keeps the order.
        var all = apps.OrderBy(a => a.Label, StringComparer.CurrentCultureIgnoreCase).Select(a => new Item(a.Id, a.Label)).ToList();

        using var f = new Form
        {
            Text = title,
            Width = 560,
            Height = 690,
            MinimumSize = new WinSize(440, 460),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Brand.Cream,
            Font = Brand.Body,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false
        };

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14, 12, 14, 6) };
        var tabs = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
        var btnTabBlock = Brand.Button(DesktopText.T("picker.blocked"), currentMode == "BLOCKLIST", Brand.Green);
        btnTabBlock.Width = 235;
        var btnTabAllow = Brand.Button(DesktopText.T("picker.allowed"), currentMode == "ALLOWLIST", Brand.Green);
        btnTabAllow.Width = 245;
        tabs.Controls.AddRange(new Control[] { btnTabBlock, btnTabAllow });
        top.Controls.Add(tabs);
        var noteLbl = new Label { Text = "", AutoSize = true, MaximumSize = new WinSize(510, 0), ForeColor = Brand.Muted, Margin = new Padding(2, 2, 2, 8) };
        top.Controls.Add(noteLbl);
        if (warning != null)
            top.Controls.Add(new Label { Text = warning, AutoSize = true, MaximumSize = new WinSize(510, 0), ForeColor = Brand.CoralDark, Margin = new Padding(2, 0, 2, 8) });
        var searchField = new UiField(DesktopText.T("picker.search"), "", width: 510);
        var search = searchField.Input;
        top.Controls.Add(searchField);

        var chips = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new Padding(0, 8, 0, 0) };
        var btnAll = Brand.Button(DesktopText.T("picker.select_all"), accent: Brand.Green);
        btnAll.AutoSize = true;
        var btnClear = Brand.Button(DesktopText.T("picker.deselect_all"), accent: Brand.Muted);
        btnClear.AutoSize = true;
        chips.Controls.AddRange(new Control[] { btnAll, btnClear });
        var suggestLabel = new Label { Text = DesktopText.T("picker.suggest"), AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(8, 8, 4, 0) };
        chips.Controls.Add(suggestLabel);
        var suggestButtons = new List<(AppRestrictionPolicy.Suggestion Kind, Button Btn)>();
        foreach (AppRestrictionPolicy.Suggestion value in Enum.GetValues(typeof(AppRestrictionPolicy.Suggestion)))
        {
            var btn = Brand.Button(AppRestrictionPolicy.SuggestionLabel(value), accent: Brand.CoralDark);
            btn.AutoSize = true;
            chips.Controls.Add(btn);
            suggestButtons.Add((value, btn));
        }
        top.Controls.Add(chips);

        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Font = Brand.Body, BorderStyle = BorderStyle.None, IntegralHeight = false };
        var listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 6, 16, 6), BackColor = WinColor.White };
        listPanel.Controls.Add(list);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 12) };
        var save = Brand.Button(DesktopText.T("common.save"), dark: true);
        save.Width = 150;
        var cancel = Brand.Button(DesktopText.T("gate.cancel"), accent: Brand.Muted);
        cancel.Width = 110;
        var count = new Label { AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(8, 16, 8, 0) };
        bottom.Controls.AddRange(new Control[] { save, cancel, count });

        // Set while Fill rebuilds the list, so the ItemCheck handler ignores check events raised
        // while items are re-added.
        bool filling = false;
        list.ItemCheck += (_, e) =>
        {
            // ItemCheck fires before the box changes, so the new state is read from e.NewValue
            // rather than from the list.
            if (filling || list.Items[e.Index] is not Item item) return;
            var cur = Cur();
            if (e.NewValue == CheckState.Checked)
                currentMode = AppPickerRules.Check(currentMode, blocklistSet, allowlistSet, new[] { item.Id });
            else
                cur.Remove(item.Id);
            save.Enabled = Dirty();
            count.Text = DesktopText.T("picker.selected", ("n", cur.Count));
        };

        void Fill()
        {
            filling = true;
            list.BeginUpdate();
            list.Items.Clear();
            // The query is folded the same way as labels, but ids are only lowercased, so a query
            // typed with accents can match a label but never an id.
            var q = Fold(search.Text.Trim());
            var cur = Cur();
            foreach (var item in all)
                if (q.Length == 0 || Fold(item.Label).Contains(q) || item.Id.ToLowerInvariant().Contains(q))
                    list.Items.Add(item, cur.Contains(item.Id));
            list.EndUpdate();
            filling = false;
            save.Enabled = Dirty();
            // "No match" shows only when a non-empty query hides every item; otherwise the label
            // shows the size of the whole active set, not just the visible rows.
            count.Text = list.Items.Count == 0 && q.Length > 0 ? DesktopText.T("picker.no_match") : DesktopText.T("picker.selected", ("n", cur.Count));
        }

        void ApplyMode()
        {
            var allow = currentMode == "ALLOWLIST";
            btnTabBlock.BackColor = allow ? WinColor.White : Brand.Green;
            btnTabBlock.ForeColor = allow ? Brand.Ink : WinColor.White;
            btnTabAllow.BackColor = allow ? Brand.Green : WinColor.White;
            btnTabAllow.ForeColor = allow ? WinColor.White : Brand.Ink;
            noteLbl.Text = DesktopText.T(allow ? "picker.note_allow" : "picker.note_block");
            // Suggestion chips are hidden in allowlist mode.
            suggestLabel.Visible = !allow;
            foreach (var tuple in suggestButtons)
                tuple.Btn.Visible = !allow;
        }

        search.TextChanged += (_, _) => Fill();
        btnTabBlock.Click += (_, _) => { currentMode = "BLOCKLIST"; ApplyMode(); Fill(); };
        btnTabAllow.Click += (_, _) => { currentMode = "ALLOWLIST"; ApplyMode(); Fill(); };

        btnAll.Click += (_, _) =>
        {
            // Không chạm vào ứng dụng đã bảo vệ.
            currentMode = AppPickerRules.Check(currentMode, blocklistSet, allowlistSet, list.Items.Cast<Item>().Where(it => !AppRestrictionPolicy.IsProtected(it.Id)).Select(it => it.Id).ToList());
            Fill();
        };
        btnClear.Click += (_, _) =>
        {
            // Like Select All, this touches only visible rows, but it does not skip protected ids.
            var cur = Cur();
            foreach (Item item in list.Items)
                cur.Remove(item.Id);
            Fill();
        };
        foreach (var tuple in suggestButtons)
        {
            var kind = tuple.Kind;
            tuple.Btn.Click += (_, _) =>
            {
                // Suggestions scan every app, not just the filtered rows, and skip protected ids.
                var picked = all.Where(it => !AppRestrictionPolicy.IsProtected(it.Id) && AppRestrictionPolicy.Suggestions(it.Id, it.Label).Contains(kind)).Select(it => it.Id).ToList();
                currentMode = AppPickerRules.Check(currentMode, blocklistSet, allowlistSet, picked);
                Fill();
            };
        }

        (List<string>, List<string>, List<string>, string)? result = null;
        save.Click += (_, _) =>
        {
            // The first list returned leaves out protected ids and is sorted ordinal, ignoring
            // case.
            var managed = Cur().Where(x => !AppRestrictionPolicy.IsProtected(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            // Enter triggers Save through AcceptButton even when the button is disabled, so the
            // Dirty check is repeated here.
            if (!Dirty()) return;
            // An empty managed list needs an explicit Yes; any other answer keeps the dialog open.
            if (managed.Count == 0 && MessageBox.Show(f, DesktopText.T("picker.confirm_clear"), DesktopText.T("picker.save_title"), MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            result = (managed, blocklistSet.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(), allowlistSet.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(), currentMode);
            f.Close();
        };
        cancel.Click += (_, _) => f.Close();

        // The fill panel is added first because docking lays out the last-added controls first, so
        // top and bottom take their space before the list fills the rest.
        f.Controls.Add(listPanel);
        f.Controls.Add(bottom);
        f.Controls.Add(top);
        f.AcceptButton = save;
        f.CancelButton = cancel;

        // ApplyMode runs before Fill so the tab colours, note text and chip visibility match the
        // starting mode on first display.
        ApplyMode();
        Fill();
        f.Shown += (_, _) => search.Focus();
        f.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Wraps an app id and label; the CheckedListBox shows ToString, so rows display the label
    /// while handlers read the id.
    /// </summary>
    private sealed record Item(string Id, string Label)
    {
        public override string ToString() => Label;
    }
}
