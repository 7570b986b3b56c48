/*
 * Makes a SignalR client retry reconnecting every five seconds without ever stopping.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System;

namespace DravaFen.Models;

public class ForeverRetryPolicy : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return TimeSpan.FromSeconds(5);
    }
}
