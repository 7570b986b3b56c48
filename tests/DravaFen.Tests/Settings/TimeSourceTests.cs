/*
 * Checks that a composite time source answers Now from whichever clock is selected, and that
 * applying a stored view model picks the clock by its type. FixedClock holds a settable time, and
 * OtherClock gives a second clock of a different type.
 */
using SoldeNia.Core;
using SoldeNia.Core.Desktop.ViewModels;
using System;
using System.Threading.Tasks;

namespace DravaFen.Tests.Settings
{
    public class TimeSourceTests
    {
        private static readonly DateTime Day = new DateTime(2020, 1, 2);

        private class OtherClock : FixedClock
        {
            public OtherClock() : base(Day) { }
        }

        [Fact]
        public void CompositeAnswersFromTheSelectedClock()
        {
            var pc = new InternalClockTimeSource();
            var data = new FixedClock(Day);
            var composite = new CompositeTimeSource(pc, data);

            Assert.Same(pc, composite.SelectedTimeSource);
            // The internal clock follows the PC time, so only a ten-second window around now is
            // checked.
            Assert.InRange(composite.Now(), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));

            composite.SelectedTimeSource = data;
            Assert.Equal(data.Time, composite.Now());
        }

        [Fact]
        public async Task TimeSourceVMSelectsTheClockOfTheStoredTypeOrTheFirst()
        {
            var first = new FixedClock(Day);
            var other = new OtherClock { Time = new DateTime(1999, 9, 9) };
            var vm = new TimeSourceVM(new CompositeTimeSource(first, other));

            // The stored selection is the second clock. Applying it must select vm's clock of the
            // same type, not the stored instance, and a type vm lacks falls back to its first
            // clock.
            var stored = new TimeSourceVM(new CompositeTimeSource(new FixedClock(Day), new OtherClock()));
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
