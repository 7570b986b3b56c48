/*
 * Collects registered setting objects and loads stored values for each through an ICRUD store,
 * handing them to the object's ApplySettingsAsync. Save writes all of them back in one UpdateRange
 * call. The parameterless overloads use the store given to the constructor, so after the
 * parameterless constructor they throw ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.Standard.Interfaces;

namespace SoldeNia.Core.Desktop.Services;

public class SettingsService
{
    private readonly List<object> settings = new();
    private readonly ICRUD? crud;

    [PreferredConstructor]
    public SettingsService()
    {
    }

    public SettingsService(ICRUD crud)
    {
        this.crud = crud ?? throw new ArgumentNullException(nameof(crud));
    }

    public event EventHandler<string>? ApplySettingsError;

    public Task LoadAsync()
    {
        return LoadAsync(crud);
    }

    public async Task LoadAsync(ICRUD crud)
    {
        if (crud is null) throw new ArgumentNullException(nameof(crud));

        // A copy of the list is enumerated, so Register calls made while a load is awaiting do not
        // break the loop.
        foreach (var s in settings.ToList())
        {
            var t = s.GetType();

            if (t is null) continue;

            // A type with two or more constructors is skipped unless one of them carries an
            // attribute whose type name contains JsonConstructor.
            if (t.GetConstructors().Count() >= 2
                && !t.GetConstructors().Any(c => c.GetCustomAttributes().Any(a => a.GetType().Name.Contains("JsonConstructor"))))
            {
                continue;
            }

            if (crud.Read(s, t) is ISetting setting)
                if (setting is not null)
                {
                    try
                    {
                        await (s as ISetting)?.ApplySettingsAsync(setting)!;
                    }
                    catch (Exception ex)
                    {
                        // A failing object is reported with its type name and the exception
                        // message, and the loop continues with the next one.
                        ApplySettingsError?.Invoke(this, $"Error applying settings to {t.Name}: {ex.Message}.");
                    }
                }
        }
    }

    public void Register(ISetting o)
    {
        if (o is null) throw new ArgumentNullException(nameof(o));

        settings.Add(o);
    }

    public void Save()
    {
        Save(crud);
    }

    public void Save(ICRUD crud)
    {
        if (crud is null) throw new ArgumentNullException(nameof(crud));

        crud.UpdateRange(settings.ToList());
    }
}
