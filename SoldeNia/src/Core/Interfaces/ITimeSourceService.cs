using System;

namespace SoldeNia.Core.Interfaces
{
    /// <summary>
    /// A clock that the program takes its time stamps from.
    /// </summary>
    public interface ITimeSourceService
    {
        DateTime Now();
    }
}
