/*
 * Reads /etc/VERSION, a list of key="value" lines, into a dictionary and derives a display version
 * string and the numeric major version from it. If the file is absent, Version stays empty and
 * MajorVersion stays 0; if keys are missing, the results are "Unknown DSM Version" and 0 instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;

namespace Jalvorio.Net.Platform;

public class SynoVersionParser
{
    public SynoVersionParser()
    {
        if (!File.Exists(SynoVersionFile))
        {
            s_Logger.Error("SynoVersionParser.GetVersion: file /etc/VERSION not found!");
            return;
        }

        var synoVersionInfo = new Dictionary<string, string>();
        string[] rawLines = File.ReadAllLines(SynoVersionFile);
        foreach (string line in rawLines)
        {
            ParseLine(line, synoVersionInfo);
        }

        Version = GetBuildVersion(synoVersionInfo);
        MajorVersion = GetMajorVersion(synoVersionInfo);
    }

    public int MajorVersion { get; }

    public string Version { get; } = string.Empty;

    private string GetBuildVersion(Dictionary<string, string> version)
    {
        try
        {
            // With productversion the text is, for example, 7.2-64570 Update 3 from productversion
            // 7.2, buildnumber 64570 and smallfixnumber 3; otherwise major and minor version are
            // joined with a dot.
            if (version.ContainsKey(ProductVersionTag))
            {
                return $"{version[ProductVersionTag]}-{version[BuildNumberTag]} Update {version[SmallFixNumberTag]}";
            }

            // A missing key throws KeyNotFoundException, which the catch below turns into the
            // fallback text.
            return $"{version[MajorVersionTag]}.{version[MinorVersionTag]}-{version[BuildNumberTag]} Update {version[SmallFixNumberTag]}";
        }
        catch (Exception ex)
        {
            s_Logger.Error($"SynoVersionParser.GetBuildVersion: {ex}");
        }

        return "Unknown DSM Version";
    }

    private int GetMajorVersion(Dictionary<string, string> vers)
    {
        try
        {
            // major version 6 or 7
            return int.Parse(vers[MajorVersionTag]);
        }
        catch (Exception ex)
        {
            s_Logger.Error($"SynoVersionParser.GetMajorVersion: {ex}");
        }

        // A result of 0 sends PlatformSynology to its pre-7 directories.
        return 0;
    }

    private static void ParseLine(string line, Dictionary<string, string> synoVersionInfo)
    {
        // Splits at the first '=' only, so a value may itself contain '='. A line without '='
        // stores its key with an empty value, and a later duplicate key overwrites the earlier
        // one.
        string[] tokens = line.Split('=', 2);
        string key = tokens[0].Trim();
        string value = tokens.Length > 1 ? tokens[1].Trim('"') : string.Empty;
        synoVersionInfo[key] = value;
    }


    private const string BuildNumberTag = "buildnumber";

    private const string MajorVersionTag = "majorversion";

    private const string MinorVersionTag = "minorversion";

    private const string ProductVersionTag = "productversion";

    private const string SmallFixNumberTag = "smallfixnumber";

    private const string SynoVersionFile = "/etc/VERSION";

    /// <summary>
    /// The logger
    /// </summary>
    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();
}
