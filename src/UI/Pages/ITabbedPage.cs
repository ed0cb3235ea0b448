namespace AldaLor.UI.Pages;

/// <summary>A page with tabs of its own, which the section's tab bar can switch.</summary>
internal interface ITabbedPage
{
    int CurrentTab { get; }

    /// <summary>Shows the tab; false when the page refuses to switch now.</summary>
    bool ShowTab(int index);
}
