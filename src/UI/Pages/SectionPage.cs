using AldaLor.Services;
using AldaLor.UI.Controls;

namespace AldaLor.UI.Pages;

/// <summary>
/// A menu section. One screen alone, or several under a bar of tabs.
///
/// The screens are made when they are first shown, not when the app opens.
/// </summary>
internal sealed class SectionPage : UserControl
{
    /// <summary>
    /// A screen stands in while its first one is made: the word for it (what the page's help
    /// says), how it is made, and the screen itself once it is.
    ///
    /// A screen remembers its host once it has one and comes back to it: leaving a tab only
    /// swaps it out.
    /// </summary>
    internal sealed class Slot(string pageName, Func<PageBase> create)
    {
        private readonly Func<PageBase> _create = create;
        private PageBase? _page;

        internal string PageName { get; } = pageName;
        internal bool IsCreated => _page != null;

        /// <summary>
        /// True once its section is disposed. Dispose reaches the whole slot list, and a screen
        /// that never opened must not be made for the first time just to be thrown away.
        /// </summary>
        internal bool Retired { get; set; }

        internal PageBase Page
        {
            get
            {
                if (_page == null)
                {
                    // Made once and then kept: every later read hands back this same screen, so
                    // its state lives as long as the section.
                    _page = _create();
                    _page.Embed();
                }

                return _page;
            }
        }
    }

    private sealed record Tab(string Title, Slot Slot, int Inner);

    private readonly TabStrip _strip;
    private readonly Panel _host;
    private readonly List<Tab> _tabs = [];
    private readonly List<Slot> _slots = [];
    private PageBase? _shown;
    private int _active;

    internal SectionPage(string title)
    {
        Title = title;
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;

        _host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        _strip = new TabStrip { Visible = false };
        _strip.TabClicked += (_, index) => SelectTab(index);

        Controls.Add(_host);
        Controls.Add(_strip);
    }

    internal string Title { get; }
    internal int TabCount => _tabs.Count;
    internal int ActiveTab => _active;
    internal IReadOnlyList<Slot> Slots => _slots;
    internal IReadOnlyList<string> TabTitles => _tabs.Select(tab => tab.Title).ToList();

    internal SectionPage Add<TPage>(string title, Func<TPage> create)
        where TPage : PageBase
    {
        var slot = new Slot(typeof(TPage).Name, create);
        _slots.Add(slot);
        // -1 marks a screen with no inner tabs, so Present never asks it to switch.
        _tabs.Add(new Tab(title, slot, -1));
        SyncStrip();

        return this;
    }

    internal SectionPage AddTabbed<TPage>(Func<TPage> create, IReadOnlyList<string> titles)
        where TPage : PageBase, ITabbedPage
    {
        var slot = new Slot(typeof(TPage).Name, create);
        _slots.Add(slot);

        // Every title becomes a tab sharing the one slot, numbered from 0 in list order; the
        // page's own inner tabs must come in that order.
        for (var index = 0; index < titles.Count; index++)
        {
            _tabs.Add(new Tab(titles[index], slot, index));
        }

        SyncStrip();
        return this;
    }

    private void SyncStrip()
    {
        _strip.SetTabs(_tabs.Select(tab => tab.Title));
        // The bar hides only for one tab that carries the section's own title; one tab named
        // otherwise still shows, so its name is seen.
        _strip.Visible = _tabs.Count > 1 || (_tabs.Count == 1 && _tabs[0].Title != Title);
    }

    internal int IndexOfPage(string pageName) => _tabs.FindIndex(tab => tab.Slot.PageName == pageName);
    internal string PageNameAt(int tab) => _tabs[tab].Slot.PageName;

    /// <summary>
    /// The help key of the tab shown now: the page's name, with its inner page's number when
    /// what is shown is one of them past the first ("Cleanup.2").
    ///
    /// Empty while the section has no tabs.
    /// </summary>
    internal string HelpKey
    {
        get
        {
            if (_tabs.Count == 0)
            {
                return string.Empty;
            }

            var tab = _tabs[_active];
            // Inner 0 and -1 both give the bare page name, so the first inner tab and a plain
            // screen share one key; inner 2 gives "Cleanup.2".
            return tab.Inner > 0 ? $"{tab.Slot.PageName}.{tab.Inner}" : tab.Slot.PageName;
        }
    }

    internal void Open(int tab = -1)
    {
        if (_tabs.Count == 0)
        {
            return;
        }

        // An index out of range, or the default -1, reopens the tab last active, which is 0 before
        // any choice.
        Present(tab >= 0 && tab < _tabs.Count ? tab : _active, transition: false, entering: true);
    }

    /// <summary>
    /// The screen showing now asks what is true again, when the window comes forward too.
    /// No transition overlay and no entrance: this is the same screen, not another one.
    /// </summary>
    internal void Reread() => _shown?.OnActivated();

    internal void SelectTab(int index)
    {
        // Clicking the tab already active does nothing, so it neither refreshes the screen nor
        // plays the overlay.
        if (index < 0 || index >= _tabs.Count || index == _active)
        {
            return;
        }

        Present(index, transition: true);
    }

    private void Present(int index, bool transition, bool entering = false)
    {
        var tab = _tabs[index];
        var page = tab.Slot.Page;
        // Inner tabs of one tabbed screen share one page, so moving between them is no swap.
        var swapping = !ReferenceEquals(_shown, page);

        if (swapping)
        {
            // The old screen is told it is leaving before it goes out of the host, so it can stop
            // what it runs while shown.
            _shown?.LeaveScreen();
            // Layout is held while the host is emptied and filled, so it is worked out once, not
            // for an empty host in between.
            _host.SuspendLayout();
            _host.Controls.Clear();
            _host.Controls.Add(page);
            _host.ResumeLayout();
            _shown = page;
        }

        var preserved = false;
        if (tab.Inner >= 0 && page is ITabbedPage tabbed && tabbed.CurrentTab != tab.Inner)
        {
            // A false answer means the page went to another of its tabs; the bar follows the tab
            // it went to, if the section lists one.
            if (tabbed.ShowTab(tab.Inner))
            {
                preserved = true;
            }
            else
            {
                // The page had somewhere else to be; keep the bar in step with the screen.
                var now = _tabs.FindIndex(other => other.Slot == tab.Slot && other.Inner == tabbed.CurrentTab);
                if (now >= 0)
                {
                    index = now;
                }
            }
        }

        // Set even when nothing was swapped, so HelpKey and the bar's highlight follow inner-tab
        // moves.
        _active = index;
        _strip.Active = index;
        AchievementService.NotePageVisited(tab.Slot.PageName);

        // Moving between inner tabs of the screen already on show neither refreshes it nor
        // plays its entrance again.
        if (!swapping && !entering)
        {
            return;
        }

        if (!preserved)
        {
            // A page that has just switched tab itself is not asked to refresh again.
            page.OnActivated();
        }

        page.PlayEntrance();

        // Only when switching tabs: opening the section has nothing to cross over from.
        if (transition)
        {
            TransitionOverlay.Play(_host, page);
        }
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        if (Parent == null)
        {
            // Taken out of its window, the section tells its screen it has left, as a tab switch
            // would.
            _shown?.LeaveScreen();
        }
    }

    /// <summary>
    /// Lay out a screen that is in no host yet at the host's size, by adding it to the host
    /// and taking it out again, without showing it there.
    /// </summary>
    internal void Park(PageBase page)
    {
        if (page.IsDisposed || page.Parent != null)
        {
            return;
        }

        // The size is set before the add, so the screen lays out once at the host's size instead
        // of at its default.
        page.Size = _host.ClientSize;
        _host.Controls.Add(page);
        _host.Controls.Remove(page);
    }

    /// <summary>The size a screen in this section should have.</summary>
    internal Size PageSize => _host.ClientSize;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only screens already made are disposed; Retired lets code that walks Slots tell a
            // dead section apart.
            foreach (var slot in _slots)
            {
                slot.Retired = true;
                if (slot.IsCreated)
                {
                    slot.Page.Dispose();
                }
            }
        }

        base.Dispose(disposing);
    }
}
