using Avalonia.Media;
using PstKit.Core.Preview;

namespace PstKit.App.ViewModels;

public sealed class ItemVm
{
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string DateText { get; init; } = "";
    public string SizeText { get; init; } = "";
    /// <summary>Key for the list icon.</summary>
    public string Icon { get; init; } = "Mail";
    /// <summary>
    /// Node id of the item, kept so a row can be traced back to its source item.
    /// </summary>
    public uint Nid { get; init; }
    /// <summary>Whether rendering should show an attachment indicator (optional, default false).</summary>
    public bool HasAttachments { get; init; }

    /// <summary>Whether the message is unread.</summary>
    public bool IsUnread { get; init; }

    /// <summary>Geometry for the row icon.</summary>
    public Geometry? IconData => App.Icon(Icon);
    /// <summary>
    /// Same shared geometry for every row; whether it shows is left to HasAttachments.
    /// </summary>
    public Geometry? AttachIcon => App.Icon("Attach");

    /// <summary>
    /// Maps a preview row to display text. A blank or whitespace subject shows as "(no subject)". A
    /// missing date gives an empty string, and a present date is shown in local time, e.g. "05 Mar
    /// 2024 14:30". The icon is picked by message-class prefix, checked in order, and any other
    /// class falls back to "Mail". StartsWith here is culture-sensitive, and a null MessageClass
    /// would throw.
    /// </summary>
    public static ItemVm Create(PreviewItem i) => new()
    {
        Nid = i.Nid,
        Subject = string.IsNullOrWhiteSpace(i.Subject) ? "(no subject)" : i.Subject,
        From = i.From,
        DateText = i.Date?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? "",
        SizeText = Format.Size(i.Size),
        HasAttachments = i.HasAttachments,
        IsUnread = !i.IsRead,
        Icon = i.MessageClass switch
        {
            var c when c.StartsWith("IPM.Appointment") || c.StartsWith("IPM.Schedule") => "Calendar",
            var c when c.StartsWith("IPM.Contact") || c.StartsWith("IPM.DistList") => "Contact",
            var c when c.StartsWith("IPM.Task") => "Task",
            var c when c.StartsWith("IPM.StickyNote") => "Note",
            _ => "Mail",
        },
    };
}
