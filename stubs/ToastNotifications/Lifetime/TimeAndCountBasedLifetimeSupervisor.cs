// Stand-in for the toast notifications package: how long a toast lasts and how many show at once.
using System;

namespace ToastNotifications.Lifetime
{
    public class TimeAndCountBasedLifetimeSupervisor
    {
        private readonly TimeSpan notificationLifetime;
        private readonly MaximumNotificationCount maximumNotificationCount;

        public TimeAndCountBasedLifetimeSupervisor(TimeSpan notificationLifetime, MaximumNotificationCount maximumNotificationCount)
        {
            this.notificationLifetime = notificationLifetime;
            this.maximumNotificationCount = maximumNotificationCount;
        }
    }

    public class MaximumNotificationCount
    {
        private readonly int count;

        private MaximumNotificationCount(int count)
        {
            this.count = count;
        }

        public static MaximumNotificationCount FromCount(int count) => new MaximumNotificationCount(count);
    }
}
