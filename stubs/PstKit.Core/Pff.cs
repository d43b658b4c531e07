// Stand-in for the PST engine: the calls into Debian's libpff1 (libpff.so.1), which does the reading.
// Every error argument is passed as NULL.
using System.Runtime.InteropServices;
using System.Text;

namespace PstKit.Core.Ndb;

internal static class Pff
{
    private const string Lib = "libpff.so.1";

    [DllImport(Lib)] public static extern int libpff_file_initialize(ref nint file, nint error);
    [DllImport(Lib)] public static extern int libpff_file_open(nint file, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int flags, nint error);
    [DllImport(Lib)] public static extern int libpff_file_close(nint file, nint error);
    [DllImport(Lib)] public static extern int libpff_file_free(ref nint file, nint error);
    [DllImport(Lib)] public static extern int libpff_file_is_corrupted(nint file, nint error);
    [DllImport(Lib)] public static extern int libpff_file_get_root_folder(nint file, ref nint folder, nint error);
    [DllImport(Lib)] public static extern int libpff_file_get_item_by_identifier(nint file, uint id, ref nint item, nint error);
    [DllImport(Lib)] public static extern int libpff_file_get_number_of_orphan_items(nint file, out int count, nint error);
    [DllImport(Lib)] public static extern int libpff_file_get_orphan_item(nint file, int index, ref nint item, nint error);
    [DllImport(Lib)] public static extern int libpff_file_recover_items(nint file, byte flags, nint error);
    [DllImport(Lib)] public static extern int libpff_file_get_number_of_recovered_items(nint file, out int count, nint error);
    [DllImport(Lib)] public static extern int libpff_file_get_recovered_item(nint file, int index, ref nint item, nint error);
    [DllImport(Lib)] public static extern int libpff_folder_get_utf8_name_size(nint folder, out nuint size, nint error);
    [DllImport(Lib)] public static extern int libpff_folder_get_utf8_name(nint folder, byte[] text, nuint size, nint error);
    [DllImport(Lib)] public static extern int libpff_folder_get_number_of_sub_folders(nint folder, out int count, nint error);
    [DllImport(Lib)] public static extern int libpff_folder_get_sub_folder(nint folder, int index, ref nint sub, nint error);
    [DllImport(Lib)] public static extern int libpff_folder_get_number_of_sub_messages(nint folder, out int count, nint error);
    [DllImport(Lib)] public static extern int libpff_folder_get_sub_message(nint folder, int index, ref nint sub, nint error);
    [DllImport(Lib)] public static extern int libpff_folder_get_number_of_sub_associated_contents(nint folder, out int count, nint error);
    [DllImport(Lib)] public static extern int libpff_folder_get_sub_associated_content(nint folder, int index, ref nint sub, nint error);
    [DllImport(Lib)] public static extern int libpff_item_get_identifier(nint item, out uint id, nint error);
    [DllImport(Lib)] public static extern int libpff_item_free(ref nint item, nint error);
    [DllImport(Lib)] public static extern int libpff_item_get_entry_value_32bit(nint item, int set, uint type, out uint value, byte flags, nint error);
    [DllImport(Lib)] public static extern int libpff_item_get_entry_value_utf8_string_size(nint item, int set, uint type, out nuint size, byte flags, nint error);
    [DllImport(Lib)] public static extern int libpff_item_get_entry_value_utf8_string(nint item, int set, uint type, byte[] text, nuint size, byte flags, nint error);
    [DllImport(Lib)] public static extern int libpff_message_get_entry_value_utf8_string_size(nint item, uint type, out nuint size, nint error);
    [DllImport(Lib)] public static extern int libpff_message_get_entry_value_utf8_string(nint item, uint type, byte[] text, nuint size, nint error);
    [DllImport(Lib)] public static extern int libpff_message_get_delivery_time(nint item, out ulong filetime, nint error);
    [DllImport(Lib)] public static extern int libpff_message_get_client_submit_time(nint item, out ulong filetime, nint error);
    [DllImport(Lib)] public static extern int libpff_message_get_plain_text_body_size(nint item, out nuint size, nint error);
    [DllImport(Lib)] public static extern int libpff_message_get_plain_text_body(nint item, byte[] text, nuint size, nint error);
    [DllImport(Lib)] public static extern int libpff_message_get_number_of_attachments(nint item, out int count, nint error);
    [DllImport(Lib)] public static extern int libpff_message_get_attachment(nint item, int index, ref nint attachment, nint error);
    [DllImport(Lib)] public static extern int libpff_attachment_get_data_size(nint attachment, out ulong size, nint error);

    /// <summary>A NUL-terminated UTF-8 buffer as text; "" when the size call gives nothing.</summary>
    public static string Utf8(bool sized, nuint size, Func<byte[], int> read)
    {
        if (!sized || size == 0) return "";
        var buffer = new byte[(int)size];
        return read(buffer) == 1 ? Encoding.UTF8.GetString(buffer).TrimEnd('\0') : "";
    }

    public static string FolderName(nint folder)
        => Utf8(libpff_folder_get_utf8_name_size(folder, out nuint n, 0) == 1, n, b => libpff_folder_get_utf8_name(folder, b, n, 0));

    /// <summary>A string property of record set 0, such as 0x3613 (container class) or 0x3707 (file name).</summary>
    public static string Entry(nint item, uint type)
        => Utf8(libpff_item_get_entry_value_utf8_string_size(item, 0, type, out nuint n, 0, 0) == 1, n,
                b => libpff_item_get_entry_value_utf8_string(item, 0, type, b, n, 0, 0));

    /// <summary>A message string such as 0x0037 (subject), 0x0C1A (sender), 0x0E04 (to), 0x0E03 (cc), 0x001A (class).</summary>
    public static string MessageEntry(nint item, uint type)
        => Utf8(libpff_message_get_entry_value_utf8_string_size(item, type, out nuint n, 0) == 1, n,
                b => libpff_message_get_entry_value_utf8_string(item, type, b, n, 0));

    public static string Body(nint item)
        => Utf8(libpff_message_get_plain_text_body_size(item, out nuint n, 0) == 1, n,
                b => libpff_message_get_plain_text_body(item, b, n, 0));

    public static uint Value32(nint item, uint type)
        => libpff_item_get_entry_value_32bit(item, 0, type, out uint v, 0, 0) == 1 ? v : 0;

    /// <summary>Delivery time, else the time it was sent; null when neither is stored.</summary>
    public static DateTime? Date(nint item)
    {
        if (libpff_message_get_delivery_time(item, out ulong t, 0) != 1 || t == 0)
            libpff_message_get_client_submit_time(item, out t, 0);
        return t == 0 ? null : DateTime.FromFileTimeUtc((long)t);
    }

    public static uint Id(nint item) => libpff_item_get_identifier(item, out uint id, 0) == 1 ? id : 0;

    public static int Count(nint item, NativeCount call) => call(item, out int n, 0) == 1 ? n : 0;

    public static void Free(ref nint item)
    {
        if (item != 0) libpff_item_free(ref item, 0);
    }

    public delegate int NativeCount(nint item, out int count, nint error);
}
