/*
 * Calls the Win32 private-profile functions in kernel32 and converts their results for managed
 * callers. Writes pass straight through, except that a dictionary is first joined into the
 * null-separated key=value block that WritePrivateProfileSection takes. A single value is read
 * into a 255-character StringBuilder. Section contents and section names are read into an
 * unmanaged block of MAX_BUFFER bytes, which IntPtrToStringArray copies as ANSI text, frees and
 * splits at the null separators.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

internal static class IniProfileHelper
{
    public static uint MAX_BUFFER = 32767;

    [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString", SetLastError = true)]
    public static extern uint WritePrivateProfileString(string section, string key, string val, string filePath);

    [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileSection", SetLastError = true)]
    public static extern uint WritePrivateProfileSection(string section, string lpString, string filePath);

    [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", SetLastError = true)]
    internal static extern uint GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

    [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSectionNames", SetLastError = true)]
    internal static extern uint GetPrivateProfileSectionNames(IntPtr retVal, uint size, string filePath);

    [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSection", SetLastError = true)]
    internal static extern uint GetPrivateProfileSection(string section, IntPtr retVal, uint size, string filePath);


    public static uint WritePrivateProfileSection(string section, IDictionary<string, string> content, string path)
    {
        var sContent = "";

        if (content != null && content.Count > 0)
        {
            // Example: entries a→1 and b→2 give a=1, then a null character, then b=2.
            sContent = string.Join("\0", content.Select(o => o.Key + "=" + o.Value).ToArray());
        }

        return IniProfileHelper.WritePrivateProfileSection(section, sContent, path);
    }

    public static string GetPrivateProfileString(string section, string key, string def, string path)
    {
        var sb = new StringBuilder(255);
        // The native call copies at most 254 characters plus a terminator; its returned count is
        // ignored and the text is trimmed.
        IniProfileHelper.GetPrivateProfileString(section, key, def, sb, 255, path);

        return sb.ToString().Trim();
    }

    public static string[] GetPrivateProfileSectionNames(string path)
    {
        // This block is freed by IntPtrToStringArray on both of its paths, so the pointer must
        // always be passed on to it.
        var pStr = Marshal.AllocCoTaskMem((int)IniProfileHelper.MAX_BUFFER);
        uint bytesReturned = IniProfileHelper.GetPrivateProfileSectionNames(pStr, IniProfileHelper.MAX_BUFFER, path);

        return IniProfileHelper.IntPtrToStringArray(pStr, bytesReturned);
    }

    public static string[] GetPrivateProfileSection(string section, string path)
    {
        var pReturnedString = Marshal.AllocCoTaskMem((int)IniProfileHelper.MAX_BUFFER);
        uint bytesReturned = IniProfileHelper.GetPrivateProfileSection(section, pReturnedString, IniProfileHelper.MAX_BUFFER, path);

        return IniProfileHelper.IntPtrToStringArray(pReturnedString, bytesReturned);
    }

    private static string[] IntPtrToStringArray(IntPtr pReturnedString, uint bytesReturned)
    {
        // Zero means there are no section names, or the section is empty or absent; null is
        // returned, and IniFile turns it into an empty array.
        if (bytesReturned == 0)
        {
            Marshal.FreeCoTaskMem(pReturnedString);
            return null;
        }

        string local = Marshal.PtrToStringAnsi(pReturnedString, (int)bytesReturned);
        Marshal.FreeCoTaskMem(pReturnedString);
        // The count stops before the final extra null, so cutting one character drops the last
        // string's terminator: 'a\0b\0' becomes 'a' and 'b'.
        return local.Substring(0, local.Length - 1).Split('\0');
    }
}
