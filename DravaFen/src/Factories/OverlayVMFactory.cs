/*
 * Creates one overlay view model per id, giving each its own unencrypted settings document and
 * container registrations. For id 3, the key is "3", the file is Settings\Overlay3.xml and the
 * settings key is "Overlay3". A DataIOCollectionVM must already be registered under "datainput",
 * because it is resolved while the arguments are built.
 */
using SoldeNia.Core.Desktop.IOC;
using DravaFen.ViewModels;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using SymeBex.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DravaFen.Factories
{
    public static class OverlayVMFactory
    {
        public static SymeBex.Overlay.ViewModels.SoldeNiaOverlayVM Create(int id, SimpleIoc ioc, IEnumerable<string> dataDefinitions)
        {
            var key = id.ToString(CultureInfo.InvariantCulture);

            // The duplicate check runs before anything is registered, so a rejected id leaves the
            // container unchanged.
            if (ioc.ContainsCreated<SymeBex.Overlay.ViewModels.SoldeNiaOverlayVM>(key))
            {
                throw new Exception($"SoldeNiaOverlayVM already exists with key: {key}");
            }

            var oSettings = new SubCXDoc(fileName: $@"Settings\Overlay{id}.xml", isEncrypted: false);
            // The factory returns this same instance, so later lookups by the Overlay key get the
            // document created here.
            ioc.Register<ISettingsService>(() =>
            {
                return oSettings;
            }, key: "Overlay" + id.ToString());

            // Argument order must match the SoldeNiaOverlayVM constructor; the settings are resolved
            // back by the "OverlayN" key registered above.
            return ioc.CreateInstance<SymeBex.Overlay.ViewModels.SoldeNiaOverlayVM>(
                    key: key,
                    args: new object[] {
                            id,
                            new MLCHARGENLib.CoMLCharGenClass(),
                            ioc.GetInstance<ISettingsService>("Overlay" + id.ToString()),
                            "Overlay" + id.ToString(),
                            ioc.GetInstance<DataIOCollectionVM>("datainput"),
                            dataDefinitions
                    });
        }
    }
}
