using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace WinRepairSuite.Helpers;

/// <summary>One named NTFS data stream; Name is the bare name, e.g. "secret".</summary>
public sealed record DataStreamInfo(string Name, long Size)
{
    /// <summary>The path that opens this stream, e.g. "file.txt:secret".</summary>
    public string PathFor(string filePath) => filePath + ":" + Name;
}

/// <summary>
/// Lists the hidden (alternate) data streams of a file or folder.
/// </summary>
public static class AlternateDataStreams
{
    private const int ErrorHandleEof = 38;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WIN32_FIND_STREAM_DATA
    {
        public long StreamSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
        public string cStreamName;
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstStreamW(string lpFileName, int infoLevel, out WIN32_FIND_STREAM_DATA data, int flags);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindNextStreamW(IntPtr handle, out WIN32_FIND_STREAM_DATA data);

    [DllImport("kernel32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindClose(IntPtr handle);

    /// <summary>
    /// The named streams, the unnamed main stream left out. Empty where the API is missing (off
    /// Windows) or there are none; a path that cannot be opened throws an IOException or
    /// UnauthorizedAccessException.
    /// </summary>
    public static IReadOnlyList<DataStreamInfo> Enumerate(string path)
    {
        var streams = new List<DataStreamInfo>();
        IntPtr handle;
        WIN32_FIND_STREAM_DATA data;
        try
        {
            handle = FindFirstStreamW(path, 0, out data, 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return streams;
        }

        if (handle == new IntPtr(-1))
        {
            int error = Marshal.GetLastWin32Error();
            if (error == ErrorHandleEof) return streams;
            var message = $"{path}: {new Win32Exception(error).Message}";
            throw error == 5 ? new UnauthorizedAccessException(message) : new IOException(message);
        }

        try
        {
            do
            {
                // ":secret:$DATA" -> "secret"; the main stream "::$DATA" gives an empty name.
                var name = data.cStreamName;
                name = name.Length > 1 ? name[1..name.LastIndexOf(':')] : string.Empty;
                if (name.Length > 0)
                    streams.Add(new DataStreamInfo(name, data.StreamSize));
            }
            while (FindNextStreamW(handle, out data));
        }
        finally
        {
            FindClose(handle);
        }
        return streams;
    }
}
