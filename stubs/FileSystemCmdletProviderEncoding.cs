// Stand-in for Windows PowerShell's content encoding enum, which PowerShell 7 no longer holds.
namespace Microsoft.PowerShell.Commands
{
    public enum FileSystemCmdletProviderEncoding
    {
        Unknown,
        String,
        Unicode,
        Byte,
        BigEndianUnicode,
        UTF8,
        UTF7,
        Ascii
    }
}
