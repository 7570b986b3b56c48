/*
 * Extends IServiceLocator with registration members. A type can be registered by interface and
 * class, by class alone, or through a factory. Registrations can optionally take a string key and
 * a flag for creating the instance immediately. Registrations can be queried, removed by type,
 * instance or key, or all cleared with Reset.
 */
using CommonServiceLocator;
using System;

namespace SoldeNia.Core.Desktop.IOC
{
    public interface ISimpleIoc : IServiceLocator
    {
        bool ContainsCreated<TClass>();

        bool ContainsCreated<TClass>(string key);

        bool IsRegistered<T>();

        bool IsRegistered<T>(string key);

        void Register<TInterface, TClass>()
            where TInterface : class
            where TClass : class;

        void Register<TInterface, TClass>(bool createInstanceImmediately)
            where TInterface : class
            where TClass : class;

        void Register<TClass>()
            where TClass : class;

        void Register<TClass>(bool createInstanceImmediately)
            where TClass : class;

        void Register<TClass>(Func<TClass> factory)
            where TClass : class;

        void Register<TClass>(Func<TClass> factory, bool createInstanceImmediately)
            where TClass : class;

        void Register<TClass>(Func<TClass> factory, string key)
            where TClass : class;

        void Register<TClass>(Func<TClass> factory, string key, bool createInstanceImmediately)
            where TClass : class;

        void Reset();

        void Unregister<TClass>()
            where TClass : class;

        void Unregister<TClass>(TClass instance)
            where TClass : class;

        void Unregister<TClass>(string key)
            where TClass : class;
    }
}
