/*
 * Lists DNS providers as clickable rows, lets one be selected, applies it through DnsService on a
 * background thread and reports the result in the footer status label. The _selected field and the
 * _cards list of row and provider pairs are shared by the row click handlers and ApplyAsync.
 * Activating the page reads the current DNS state off the UI thread and describes it. The flush
 * button clears the cache at once on the UI thread.
 */
using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// "Speed up web" - one switch for how the PC asks for a web address, plus a cache flush.
/// </summary>
internal sealed class DnsPage : PageBase
{
    private readonly RowList _list;
    /// <summary>
    /// Build fills this in the order of DnsService.Providers. Select and ApplyAsync look up rows by
    /// reference to their provider.
    /// </summary>
    private readonly List<(CardPanel Card, DnsProvider Provider)> _cards = new();
    private readonly Label _status;
    private readonly SoftButton _applyButton;

    /// <summary>
    /// Stays null until a row is clicked. ApplyAsync returns at once while it is null.
    /// </summary>
    private DnsProvider? _selected;

    internal DnsPage() : base(Localization.T("dns.title"), Localization.T("dns.subtitle"))
    {
        _list = new RowList();

        _status = new Label { Text = string.Empty, ForeColor = Theme.TextMuted };

        _applyButton = Theme.CreatePrimaryButton(Localization.T("dns.apply"));
        _applyButton.Width = 160;
        _applyButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Select is the first place that turns this on.
        _applyButton.Enabled = false;
        _applyButton.Click += async (_, _) => await ApplyAsync();

        var flushButton = Theme.CreateSecondaryButton(Localization.T("dns.flush"));
        flushButton.Width = 200;
        flushButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        flushButton.Click += (_, _) =>
        {
            DnsService.FlushCache();
            _status.Text = Localization.T("dns.flushed");
            _status.ForeColor = Theme.Success;
        };

        var footer = CreateFooter(_status, flushButton, _applyButton);

        Controls.Add(_list);
        Controls.Add(footer);
        Controls.Add(Header);

        Build();
    }

    internal override async void OnActivated()
    {
        // LookAtDns runs on a thread-pool thread. The IsDisposed check stops the continuation from
        // writing to a page that was closed while it waited.
        var current = await Task.Run(HomeAdvisor.LookAtDns);
        if (IsDisposed) return;
        _status.Text = Describe(current);
        _status.ForeColor = Theme.TextMuted;
    }

    private static string Describe(DnsState state)
    {
        var links = state.Links;
        // With no real links, the text depends on whether only VPN or virtual links were found.
        // Otherwise it names the primary server, and with VPN links it also names the first real
        // link and the VPN names.
        if (links.Real.Count == 0)
        {
            return links.OnlyVpnOrVirtual
                ? string.Format(Localization.T("dns.onlyVpn"), string.Join(", ", links.LeftAlone))
                : Localization.T("dns.nothingUp");
        }

        return links.Vpn.Count == 0
            ? string.Format(Localization.T("dns.current"), state.Primary)
            : string.Format(Localization.T("dns.currentVpn"), links.Real[0], state.Primary, string.Join(", ", links.Vpn));
    }

    private void Build()
    {
        _list.SuspendLayout();
        _list.Controls.Clear();
        _cards.Clear();

        foreach (var provider in DnsService.Providers)
        {
            var card = CreateProviderCard(provider);
            _cards.Add((card, provider));
            _list.Controls.Add(card);
        }

        _list.ResumeLayout();
    }

    private CardPanel CreateProviderCard(DnsProvider provider)
    {
        // Ordinary row: name, hint and one dot at the right that marks the selection.
        var card = new CardPanel { Height = 62, ListRow = true, Hoverable = true, Cursor = Cursors.Hand };

        var name = new Label { Text = provider.Name.Value, Font = ChatStyle.BodyStrong, ForeColor = Theme.Text, AutoSize = true, Location = new Point(13, 10) };
        var hint = new Label { Text = provider.Description.Value, Font = ChatStyle.Small, ForeColor = ChatStyle.Soft, AutoSize = true, Location = new Point(13, 32) };
        var radio = new MoonDot { Anchor = AnchorStyles.Right };

        card.Controls.Add(name);
        card.Controls.Add(hint);
        card.Controls.Add(radio);

        // Keeps the dot 46 px in from the right edge and centred vertically. For example, a card
        // height of 62 and a dot height of 20 give y = 21.
        card.Resize += (_, _) => radio.Location = new Point(card.Width - 46, (card.Height - radio.Height) / 2);

        void Select()
        {
            // Clicking the row that is already selected does nothing, so its flash does not
            // repeat.
            if (ReferenceEquals(_selected, provider)) return;
            _selected = provider;
            _applyButton.Enabled = true;
            foreach (var (c, p) in _cards)
            {
                // This relies on the dot being the last child of each card, after name and hint. A
                // control added after radio would make the cast fail.
                var children = c.Controls;
                ((MoonDot)children[children.Count - 1]).Selected = ReferenceEquals(p, provider);
            }
            card.Flash(Theme.Accent);
        }

        // The labels and the dot each get their own handler, so a click anywhere on the row
        // selects it.
        card.Click += (_, _) => Select();
        name.Click += (_, _) => Select();
        hint.Click += (_, _) => Select();
        radio.Click += (_, _) => Select();

        return card;
    }

    private async Task ApplyAsync()
    {
        if (_selected is null) return;

        _applyButton.Enabled = false;
        _applyButton.Busy = true;
        _status.Text = Localization.T("dns.working");
        _status.ForeColor = Theme.TextMuted;
        Cursor = Cursors.AppStarting;

        // The local copy keeps the provider fixed for the result message even if another row is
        // clicked during the await.
        var provider = _selected;
        // When no card matches, FirstOrDefault yields a default tuple whose Card is null, which
        // the later ?. calls allow for.
        var showing = _cards.FirstOrDefault(c => ReferenceEquals(c.Provider, provider)).Card;
        try
        {
            var outcome = await Task.Run(() => DnsService.Apply(provider));
            var links = outcome.Links;

            // A Count of zero means no adapter was changed, so the status shows a warning rather
            // than success.
            if (outcome.Count == 0)
            {
                _status.Text = links.OnlyVpnOrVirtual
                    ? string.Format(Localization.T("dns.onlyVpnKept"), string.Join(", ", links.LeftAlone))
                    : Localization.T("dns.noAdapters");
                _status.ForeColor = Theme.Warning;
                showing?.Flash(Theme.Warning);
                return;
            }

            var what = string.Join(", ", outcome.Changed);
            _status.Text = links.Vpn.Count == 0
                ? string.Format(Localization.T("dns.applied"), provider.Name.Value, what)
                : string.Format(Localization.T("dns.appliedVpn"), provider.Name.Value, what, string.Join(", ", links.Vpn));
            _status.ForeColor = Theme.Success;
            showing?.Flash(Theme.Success);
        }
        finally
        {
            // This runs on the early return and on an exception too, so the cursor and the Apply
            // button are always restored.
            Cursor = Cursors.Default;
            _applyButton.Busy = false;
            _applyButton.Enabled = true;
        }
    }
}
