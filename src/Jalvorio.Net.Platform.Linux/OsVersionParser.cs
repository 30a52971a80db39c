/*
 * Reads /etc/os-release once, in the constructor, into a key-value map and builds a display name
 * for the OS from it. A missing file is logged and leaves the map empty, so GetVersion then
 * returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;

#pragma warning disable CA1854

namespace Jalvorio.Net.Platform;

public class OsVersionParser
{
    private const string Id = "ID";
    private const string Name = "NAME";
    private const string OsReleaseFile = "/etc/os-release";
    private const string Version = "VERSION";
    private const string VersionId = "VERSION_ID";
    private const string PrettyName = "PRETTY_NAME";

    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();

    private readonly Dictionary<string, string> m_Version;

    public OsVersionParser()
    {
        m_Version = [];

        if (!File.Exists(OsReleaseFile))
        {
            s_Logger.Error("OsVersionParser: file /etc/os-release not found!");
            return;
        }

        Parse();
    }

    public string GetVersion()
    {
        // Preference order is PRETTY_NAME alone, then NAME plus VERSION, then ID plus VERSION_ID;
        // for example, NAME=Foo with VERSION=2 gives "Foo 2".
        if (m_Version.ContainsKey(PrettyName))
            return m_Version[PrettyName];

        if (m_Version.ContainsKey(Name) && m_Version.ContainsKey(Version))
            return m_Version[Name] + " " + m_Version[Version];

        if (m_Version.ContainsKey(Id) && m_Version.ContainsKey(VersionId))
            return m_Version[Id] + " " + m_Version[VersionId];

        return string.Empty;
    }

    private void Parse()
    {
        string[] lines = File.ReadAllLines(OsReleaseFile);
        foreach (string line in lines)
            ParseLine(line);
    }

    private void ParseLine(string line)
    {
        // Splits only at the first '=', so values containing '=' stay whole. Surrounding double
        // quotes are stripped, a line without '=' maps to an empty value, and a repeated key
        // overwrites the earlier one.
        string[] fields = line.Split('=', 2);

        string key = fields[0].Trim();
        string value = fields.Length > 1 ? fields[1].Trim('\"') : string.Empty;

        m_Version[key] = value;
    }
}
