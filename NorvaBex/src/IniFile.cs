/*
 * Binds one INI file to the IniProfileHelper wrappers. The constructor resolves the path to an
 * absolute one and either creates the file and its directory or throws FileNotFoundException.
 * Every later read or write passes that FullPath to the helper. Reads that find nothing come back
 * as empty arrays rather than null. GetKeys builds on GetSection and cuts each raw key=value line
 * at its first '='.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

internal class IniFile
{
    public string FilePath { get; }
    public string FullPath { get; }

    public IniFile(string filePath, bool createIfNotExists = false)
    {
        // Resolved against the current directory at this moment, so later changes to that
        // directory do not move the file this object uses.
        var fullPath = Path.GetFullPath(filePath);

        if (!File.Exists(fullPath))
        {
            if (createIfNotExists)
            {
                CreateIniFile(fullPath);
            }
            else
            {
                // The exception carries the path as given, not the resolved one.
                throw new FileNotFoundException(filePath);
            }
        }

        this.FilePath = filePath;
        this.FullPath = fullPath;
    }

    /// <summary>
    /// Comment lines starting with '#' and lines with no '=' are dropped.
    /// </summary>
    public string[] GetKeys(string section)
    {
        // Spaces before the '=' stay in the key, so 'Name = x' gives 'Name '.
        return this.GetSection(section)
            .Where(o => !o.Trim().StartsWith("#") && o.Contains("="))
            .Select(o => o.Substring(0, o.IndexOf("="))).ToArray();
    }

    public uint WriteSection(string section, string content)
    {
        return IniProfileHelper.WritePrivateProfileSection(section, content, this.FullPath);
    }

    public uint WriteSection(string section, IDictionary<string, string> content)
    {
        return IniProfileHelper.WritePrivateProfileSection(section, content, this.FullPath);
    }

    public uint WriteValue(string section, string key, string value)
    {
        return IniProfileHelper.WritePrivateProfileString(section, key, value, this.FullPath);
    }

    public string GetValue(string section, string key, string def = "")
    {
        return IniProfileHelper.GetPrivateProfileString(section, key, def, this.FullPath);
    }

    public string[] GetSectionNames()
    {
        return IniProfileHelper.GetPrivateProfileSectionNames(this.FullPath) ?? new string[0];
    }

    public string[] GetSection(string section)
    {
        return IniProfileHelper.GetPrivateProfileSection(section, this.FullPath) ?? new string[0];
    }

    private static void CreateIniFile(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);

        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        if (File.Exists(filePath) == false)
        {
            File.Create(filePath).Dispose();
        }
    }
}
