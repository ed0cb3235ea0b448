/*
 * Card row for one erase target. It shows a title taken from the path, the full display path
 * beneath it, a size or registry badge, and a toggle whose changes are raised again with the row
 * as sender. Label widths and positions are recalculated whenever the row resizes or the badge
 * changes width.
 */
using AldaLor.Core;
using AldaLor.Services;

namespace AldaLor.UI.Controls;

/// <summary>
/// One thing the shredder can remove, as a card: a plain-language name, the path beneath
/// it so nothing erased is a mystery, a size beside the toggle. Big names read largest,
/// because a decision made on unreadable text is not a decision, it is a regret.
/// </summary>
internal sealed class EraseRow:CardPanel
{
    private readonly ToggleSwitch _check;

    internal EraseRow(EraseTarget target,bool initiallyChecked)
    {
        Target=target;
        Height=62;
        Margin=new Padding(0,0,0,8);

        // The toggle's CheckedChanged is raised again with the row as sender, so listeners can
        // read Target from it.
        _check=new ToggleSwitch{Checked=initiallyChecked,Anchor=AnchorStyles.Right};
        _check.CheckedChanged+=(_,_)=>CheckedChanged?.Invoke(this,EventArgs.Empty);

        // The width of 10 is only initial; PositionContent sets the real width once the row has a
        // size.
        Label nameLabel=new()
        {
            Text=TitleFor(target),
            Font=Theme.FontHeading,
            ForeColor=Theme.Text,
            AutoSize=false,
            Location=new Point(16,10),
            Size=new Size(10,20),
            AutoEllipsis=true,
        };
        Label pathLabel=new()
        {
            Text=target.Display,
            Font=Theme.FontSmall,
            ForeColor=Theme.TextMuted,
            AutoSize=false,
            Location=new Point(16,32),
            Size=new Size(10,18),
            AutoEllipsis=true,
        };
        // AutoSize makes the badge's width follow its text, which raises SizeChanged and triggers
        // a re-layout.
        Label meta=new()
        {
            Text=MetaFor(target),
            Font=Theme.FontBody,
            ForeColor=target.Kind==EraseKind.RegistryKey?Theme.Warning:Theme.TextMuted,
            AutoSize=true,
            Anchor=AnchorStyles.Right,
            TextAlign=ContentAlignment.MiddleRight,
        };

        Controls.Add(nameLabel);
        Controls.Add(pathLabel);
        Controls.Add(meta);
        Controls.Add(_check);

        Resize+=(_,_)=>PositionContent(meta,nameLabel,pathLabel);
        // Re-laying out on the badge's size change catches widths that settle after the row's own
        // resize.
        meta.SizeChanged+=(_,_)=>PositionContent(meta,nameLabel,pathLabel);
    }

    internal event EventHandler? CheckedChanged;

    internal EraseTarget Target{get;}

    internal bool Checked
    {
        get=>_check.Checked;
        set=>_check.Checked=value;
    }

    private void PositionContent(Label meta,Label nameLabel,Label pathLabel)
    {
        // The toggle sits 60 pixels from the right edge and is vertically centred.
        _check.Location=new Point(Width-60,(Height-_check.Height)/2);
        meta.Location=new Point(_check.Left-meta.Width-14,(Height-meta.Height)/2);

        // Both text labels end 12 pixels before the badge, with a minimum width of 40. For
        // example, at width 600 with an 80-pixel badge: the toggle is at 540, the badge at 446,
        // and the name is 418 wide.
        int nameRight=meta.Left-12;
        nameLabel.Width=Math.Max(nameRight-nameLabel.Left,40);
        pathLabel.Width=Math.Max(nameRight-pathLabel.Left,40);
    }

    private static string TitleFor(EraseTarget target)
    {
        // For registry keys the title is the text after the last backslash. When there is no
        // backslash, the index becomes 0 and the whole path is used.
        if(target.Kind==EraseKind.RegistryKey)
        {
            string path=target.Path;
            int slash=target.Path.LastIndexOf('\\')+1;
            return path[slash..];
        }

        // A trailing backslash is trimmed first so a folder path still yields its last segment. If
        // that segment is empty, as with a drive root, the full path is shown.
        string? folder=Path.GetFileName(target.Path.TrimEnd('\\'));
        return string.IsNullOrEmpty(folder)?target.Path:folder;
    }

    /// <summary>
    /// Directories show a glyph before their size. Registry keys show their hive, or a localized
    /// badge when the hive is null. Every other kind shows just its size.
    /// </summary>
    private static string MetaFor(EraseTarget target)=>target.Kind switch
    {
        EraseKind.Directory=>"\uE8B7  "+SystemInfo.FormatBytes(target.SizeBytes),
        EraseKind.RegistryKey=>target.RegistryHive??Localization.T("shredder.registryBadge"),
        _=>SystemInfo.FormatBytes(target.SizeBytes),
    };
}
