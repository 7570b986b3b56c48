/*
 * Collects the application title, version, entry-assembly build time and selected license text
 * into a settings record with Id 0 for display. It is read-only, because ApplySettingsAsync
 * discards its input.
 */
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Interfaces;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.Attributes;
using SymeBex.Helpers;
using System.Reflection;
using System;
using System.Threading.Tasks;

namespace DravaFen;

[Obfuscation(Exclude = true)]
public class ApplicationInfo : ISetting, IId
{
    /// <summary>
    /// Only Id is set here, so the get-only display properties keep their defaults: null, or
    /// DateTime.MinValue for CompileDate.
    /// </summary>
    [JsonConstructor]
    public ApplicationInfo(int id)
    {
        Id = id;
    }

    /// <summary>
    /// Read-only snapshot for display with Id 0; ApplySettingsAsync ignores incoming settings, so
    /// nothing here can be changed.
    /// </summary>
    [PreferredConstructor]
    public ApplicationInfo(SKUVM skuVM, LicenseService licenseService) : this(0)
    {
        ApplicationTitle = skuVM.ApplicationTitle;
        Version = skuVM.Version.ToString();
        CompileDate = SystemCommandHelper.GetLinkerTime(Assembly.GetEntryAssembly());
        // With no selected license, this is an empty string rather than null.
        LicenseDetails = licenseService.SelectedLicense?.ToString() ?? string.Empty;
    }

    public string ApplicationTitle { get; }

    public DateTime CompileDate { get; }

    [PrimaryKey]
    public int Id { get; set; }

    public string LicenseDetails { get; }

    public string Version { get; }

    public async Task ApplySettingsAsync(object a) { }
}
