/*
 * Offers several clocks as one: Now is answered by whichever clock is selected. The first clock
 * passed to the constructor is selected until SelectedTimeSource is set, and setting it raises a
 * property change for bindings.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using SoldeNia.Core.Interfaces;

namespace SoldeNia.Core
{
    /// <summary>
    /// Several clocks of which one, SelectedTimeSource, answers Now; the first one is selected
    /// until another is chosen.
    /// </summary>
    public class CompositeTimeSource : ObservableObject, ITimeSourceService
    {
        private ITimeSourceService selectedTimeSource;

        public CompositeTimeSource(params ITimeSourceService[] timeSourceServices)
        {
            TimeSourceServices = new ObservableCollection<ITimeSourceService>(timeSourceServices);
            // With no clocks given, FirstOrDefault leaves the selection null, so Now throws until
            // a clock is selected.
            selectedTimeSource = TimeSourceServices.FirstOrDefault();
        }

        public ObservableCollection<ITimeSourceService> TimeSourceServices { get; }

        public ITimeSourceService SelectedTimeSource
        {
            get => selectedTimeSource;
            set => Set(ref selectedTimeSource, value);
        }

        public DateTime Now()
        {
            return SelectedTimeSource.Now();
        }
    }
}
