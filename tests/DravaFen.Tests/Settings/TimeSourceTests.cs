using SoldeNia.Core;
using SoldeNia.Core.Desktop.ViewModels;
using SoldeNia.Core.Interfaces;
using System;
using System.Threading.Tasks;

namespace DravaFen.Tests.Settings
{
    public class TimeSourceTests
    {
        private class FixedClock : ITimeSourceService
        {
            public DateTime Time = new DateTime(2020, 1, 2);

            public DateTime Now() => Time;
        }

        private class OtherClock : FixedClock { }

        [Fact]
        public void CompositeAnswersFromTheSelectedClock()
        {
            var pc = new InternalClockTimeSource();
            var data = new FixedClock();
            var composite = new CompositeTimeSource(pc, data);

            Assert.Same(pc, composite.SelectedTimeSource);
            Assert.InRange(composite.Now(), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));

            composite.SelectedTimeSource = data;
            Assert.Equal(data.Time, composite.Now());
        }

        [Fact]
        public async Task TimeSourceVMSelectsTheClockOfTheStoredTypeOrTheFirst()
        {
            var first = new FixedClock();
            var other = new OtherClock { Time = new DateTime(1999, 9, 9) };
            var vm = new TimeSourceVM(new CompositeTimeSource(first, other));

            var stored = new TimeSourceVM(new CompositeTimeSource(new FixedClock(), new OtherClock()));
            stored.Source.SelectedTimeSource = stored.Source.TimeSourceServices[1];
            await vm.ApplySettingsAsync(stored);
            Assert.Same(other, vm.Source.SelectedTimeSource);
            Assert.Equal(other.Time, vm.Source.Now());

            stored.Source.SelectedTimeSource = new InternalClockTimeSource();
            await vm.ApplySettingsAsync(stored);
            Assert.Same(first, vm.Source.SelectedTimeSource);
        }
    }
}
