/*
 * Observable model of one package that tracks its installed and latest versions. Both versions are
 * parsed from free text with the regex given at construction. UpdateLatestVersion compares the two
 * to set Obsolete and marks HasStatus. Each setter goes through ObservableObject.Set, which raises
 * PropertyChanged when the value changes.
 */
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight;
using System;

namespace SoldeNia.Core.Desktop.Models;

public class SoftwarePackage : ObservableObject
{
    /// <summary>
    /// Regex whose last group captures the version text.
    /// </summary>
    private readonly string  pattern;
    /// <summary>
    /// Fallback 0.0 for empty, non-matching or unparsable input.
    /// </summary>
    private readonly Version defaultVersion = new Version("0.0");
    private          bool    failed;
    private          bool    hasStatus;
    private          Version latestVersion;
    private          bool    obsolete;
    private          bool    updated;
    private          string  updateMessage  = string.Empty;
    private          bool    updating;
    /// <summary>
    /// Stays null until UpdateVersion runs.
    /// </summary>
    private          Version version;
    public SoftwarePackage(string name, string pattern, string ftp)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(ftp))
            throw new ArgumentException("\"Name\", \"Pattern\" and \"FTP Location\" must not be null or empty in constructor!");
        this.pattern = pattern;
        Name        = name;
        FTPLocation = ftp;
    }
    public bool Failed
    {
        get => failed;
        set => Set(ref failed, value);
    }
    public string FTPLocation { get; }
    public bool HasStatus
    {
        get => hasStatus;
        private set => Set(ref hasStatus, value);
    }
    public Version LatestVersion
    {
        get => latestVersion;
        private set => Set(ref latestVersion, value);
    }
    public string Name { get; }
    public bool Obsolete
    {
        get => obsolete;
        private set => Set(ref obsolete, value);
    }
    public bool Updated
    {
        get => updated;
        set => Set(ref updated, value);
    }
    public string UpdateMessage
    {
        get => updateMessage;
        set => Set(ref updateMessage, value);
    }
    public bool Updating
    {
        get => updating;
        set => Set(ref updating, value);
    }
    public Version Version
    {
        get => version;
        private set => Set(ref version, value);
    }
    /// <summary>
    /// Version comparison is numeric per component. With Version 1.2 and text that parses to 1.10,
    /// 2 is less than 10, so Obsolete becomes true. Equal versions are not obsolete.
    /// </summary>
    public void UpdateLatestVersion(string availableVersion)
    {
        LatestVersion = GetVersion(availableVersion);
        if (Version >= LatestVersion)
            Obsolete = false;
        else
            Obsolete = true;
        HasStatus    = true;
    }
    public void UpdateVersion(string versionString)            => Version = GetVersion(versionString);
    /// <summary>
    /// Groups[^1] is the last group, or the whole match if the pattern has none. With pattern
    /// "v(\d+\.\d+)", "tool v2.5" gives 2.5, while "v2" does not match and gives 0.0.
    /// </summary>
    private           Version GetVersion(string versionString)
    {
        if (string.IsNullOrEmpty(versionString))
        {
            return defaultVersion;
        }
        Regex   regex   = new Regex(pattern);
        Match?  match   = regex.Match(versionString);
        Version version = defaultVersion;
        if (match.Success)
        {
            if (Version.TryParse(match.Groups[^1].Value, out version))
                return version;
            return defaultVersion;
        }
        return defaultVersion;
    }
}
