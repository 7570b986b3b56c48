/*
 * Keeps, for each service type, factories by key and the one instance made under each key, both
 * guarded by a single lock. Every Register overload goes through Add, which stores a factory and
 * drops the instance kept under that key. GetInstance then makes and keeps an instance on first
 * use. Class registrations build through Create, which fills constructor parameters from the given
 * arguments and from GetInstance, so resolving one service can make and keep its dependencies in
 * turn. A null key is read as the default key throughout.
 */
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SoldeNia.Core.Desktop.IOC
{
    /// <summary>
    /// The program's container: each type is registered with a factory, one instance is kept per
    /// key, and <see cref="CreateInstance{T}(object[])"/> builds a class from the given arguments
    /// and what the container holds.
    /// </summary>
    public class SimpleIoc : ISimpleIoc
    {
        private const string DefaultKey = "";
        /// <summary>
        /// Factories by service type, then key; IsRegistered looks only here.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, Func<object>>> factories = new();
        /// <summary>
        /// Instances already made, by service type, then key; GetInstance returns these before it
        /// calls any factory.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, object>> instances = new();
        private readonly object sync = new();

        public static SimpleIoc Default { get; } = new SimpleIoc();

        public bool ContainsCreated<TClass>() => ContainsCreated<TClass>(DefaultKey);

        /// <summary>
        /// True only once an instance has been made and kept for the key; a type that is registered
        /// but has not been used gives false.
        /// </summary>
        public bool ContainsCreated<TClass>(string key)
        {
            lock (sync)
                return instances.TryGetValue(typeof(TClass), out var created) && created.ContainsKey(key ?? DefaultKey);
        }

        public bool IsRegistered<T>() => IsRegistered<T>(DefaultKey);

        public bool IsRegistered<T>(string key) => IsRegistered(typeof(T), key);

        public void Register<TInterface, TClass>() where TInterface : class where TClass : class
            => Register<TInterface, TClass>(false);

        /// <summary>
        /// The factory builds a new TClass by constructor search with no arguments and is stored
        /// under TInterface; since GetInstance keeps what it returns, the factory runs once per
        /// key.
        /// </summary>
        public void Register<TInterface, TClass>(bool createInstanceImmediately) where TInterface : class where TClass : class
            => Add(typeof(TInterface), () => CreateInstance(DefaultKey, typeof(TClass), Array.Empty<object>()), DefaultKey, createInstanceImmediately);

        public void Register<TClass>() where TClass : class => Register<TClass>(false);

        public void Register<TClass>(bool createInstanceImmediately) where TClass : class
            => Register<TClass, TClass>(createInstanceImmediately);

        public void Register<TClass>(Func<TClass> factory) where TClass : class => Register(factory, DefaultKey, false);

        public void Register<TClass>(Func<TClass> factory, bool createInstanceImmediately) where TClass : class
            => Register(factory, DefaultKey, createInstanceImmediately);

        public void Register<TClass>(Func<TClass> factory, string key) where TClass : class => Register(factory, key, false);

        public void Register<TClass>(Func<TClass> factory, string key, bool createInstanceImmediately) where TClass : class
            => Add(typeof(TClass), factory, key, createInstanceImmediately);

        public void Reset()
        {
            lock (sync)
            {
                factories.Clear();
                instances.Clear();
            }
        }

        public void Unregister<TClass>() where TClass : class
        {
            lock (sync)
            {
                factories.Remove(typeof(TClass));
                instances.Remove(typeof(TClass));
            }
        }

        /// <summary>
        /// Drops every key that kept this very instance, compared by reference; the factories stay,
        /// so the next request for such a key makes a new instance.
        /// </summary>
        public void Unregister<TClass>(TClass instance) where TClass : class
        {
            lock (sync)
            {
                if (!instances.TryGetValue(typeof(TClass), out var created)) return;
                // The keys are copied to a list first, since removing entries from the dictionary
                // while enumerating it would throw.
                foreach (var key in created.Where(p => ReferenceEquals(p.Value, instance)).Select(p => p.Key).ToList())
                    created.Remove(key);
            }
        }

        public void Unregister<TClass>(string key) where TClass : class
        {
            lock (sync)
            {
                if (factories.TryGetValue(typeof(TClass), out var registered)) registered.Remove(key ?? DefaultKey);
                if (instances.TryGetValue(typeof(TClass), out var created)) created.Remove(key ?? DefaultKey);
            }
        }

        public object GetService(Type serviceType) => GetInstance(serviceType, DefaultKey);

        public object GetInstance(Type serviceType) => GetInstance(serviceType, DefaultKey);

        /// <summary>
        /// Returns the instance kept under the key, made on first use by the key's factory, or by
        /// the type's default factory when the key has none of its own.
        /// </summary>
        public object GetInstance(Type serviceType, string key)
        {
            key ??= DefaultKey;
            Func<object> factory;
            lock (sync)
            {
                if (instances.TryGetValue(serviceType, out var created) && created.TryGetValue(key, out var instance))
                    return instance;

                // A key without its own factory borrows the default key's factory but keeps its
                // own instance: after only a default registration of X, asking for X under "A"
                // makes a second X and keeps it under "A".
                if (!factories.TryGetValue(serviceType, out var registered)
                    || !(registered.TryGetValue(key, out factory) || registered.TryGetValue(DefaultKey, out factory)))
                    throw new ActivationException($"Type not found in cache: {serviceType.FullName}.");
            }

            // The factory runs outside the lock, so other threads can use the container while a
            // slow constructor runs.
            var made = factory();
            lock (sync)
            {
                if (!instances.TryGetValue(serviceType, out var created))
                    instances[serviceType] = created = new Dictionary<string, object>();
                // If another thread kept an instance for this key while the factory ran, that one
                // is returned and this one is dropped, so each key holds one instance.
                if (created.TryGetValue(key, out var existing)) return existing;
                created[key] = made;
            }
            return made;
        }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            List<string> keys;
            lock (sync)
                keys = factories.TryGetValue(serviceType, out var registered) ? registered.Keys.ToList() : new List<string>();
            // Makes an instance for every registered key, then returns every kept instance,
            // including ones under keys that only borrowed the default factory: with factories
            // under the default key and "A", and an instance already kept under "B", three are
            // returned.
            foreach (var key in keys) GetInstance(serviceType, key);
            return GetAllCreatedInstances(serviceType);
        }

        public IEnumerable<object> GetAllCreatedInstances(Type serviceType)
        {
            lock (sync)
                return instances.TryGetValue(serviceType, out var created) ? created.Values.ToList() : new List<object>();
        }

        public TService GetInstance<TService>() => (TService)GetInstance(typeof(TService), DefaultKey);

        public TService GetInstance<TService>(string key) => (TService)GetInstance(typeof(TService), key);

        public IEnumerable<TService> GetAllInstances<TService>() => GetAllInstances(typeof(TService)).Cast<TService>();

        public IEnumerable<TService> GetAllCreatedInstances<TService>() => GetAllCreatedInstances(typeof(TService)).Cast<TService>();

        /// <summary>
        /// Builds a new T on each call; the result is not kept.
        /// </summary>
        public T CreateInstance<T>(params object[] parameters) => (T)Create(DefaultKey, typeof(T), parameters, true);

        /// <summary>
        /// The container fills the constructor's other parameters with what it holds under
        /// <paramref name="key"/>; a leading string that a constructor takes stays an argument.
        /// </summary>
        public T CreateInstance<T>(string key, params object[] args)
        {
            // The first try accepts only a constructor that takes the key and every other
            // argument; when none does, the key selects registrations instead and leftover
            // arguments are allowed. For ("cam", 5), a constructor taking a string and an int is
            // tried before anything is resolved under "cam".
            try { return (T)Create(DefaultKey, typeof(T), args.Prepend(key).ToArray(), false); }
            catch (ActivationException) { return (T)CreateInstance(key, typeof(T), args); }
        }

        /// <summary>
        /// Builds a new <paramref name="type"/> through the first public constructor, longest
        /// first, whose parameters can all be filled: an <see cref="IOCParameter"/> fills the
        /// parameter of its name, each other argument the next parameter of a fitting type, and
        /// the container the rest, under <paramref name="key"/> where it holds one. A constructor
        /// that takes every argument comes first; failing that, arguments that no parameter takes are
        /// left over, as the overlay view models are each built from one list of arguments.
        /// </summary>
        public object CreateInstance(string key, Type type, object[] parameters) => Create(key, type, parameters, true);

        private object Create(string key, Type type, object[] parameters, bool allowUnused)
        {
            Func<object> fallback = null;
            parameters ??= Array.Empty<object>();
            // Named parameters never count as leftovers, so one whose name matches no parameter is
            // ignored.
            var named = parameters.OfType<IOCParameter>().ToList();
            var given = parameters.Where(p => p is not IOCParameter).ToList();

            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                // Each constructor starts from a fresh copy of the arguments, so those taken by a
                // rejected constructor are available again.
                var unused = new List<object>(given);
                var args = new List<object>();
                foreach (var p in ctor.GetParameters())
                {
                    var byName = named.FirstOrDefault(n => n.ParameterName == p.Name);
                    // A null argument fits any reference-type parameter, but FirstOrDefault also
                    // returns null when nothing fits, which the next condition tells apart.
                    var byType = unused.FirstOrDefault(a => a is null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(a));
                    if (byName != null)
                        args.Add(byName.ParameterValue);
                    else if (byType != null || unused.Contains(null) && !p.ParameterType.IsValueType && byType == null && !IsRegistered(p.ParameterType, key) && !IsRegistered(p.ParameterType, DefaultKey))
                    {
                        // A null argument is used only for a reference-type parameter that the
                        // container cannot fill under either key; Remove then takes the first
                        // equal argument out of the leftovers.
                        unused.Remove(byType);
                        args.Add(byType);
                    }
                    else if (IsRegistered(p.ParameterType, key))
                        args.Add(GetInstance(p.ParameterType, key));
                    else if (IsRegistered(p.ParameterType, DefaultKey))
                        args.Add(GetInstance(p.ParameterType, DefaultKey));
                    else if (p.HasDefaultValue)
                        args.Add(p.DefaultValue);
                    else
                        break;
                }

                // A parameter that could not be filled broke the loop and left args short.
                // Services resolved while trying a constructor stay kept even when that
                // constructor is passed over.
                if (args.Count == ctor.GetParameters().Length && unused.Count == 0)
                    return ctor.Invoke(args.ToArray());
                // The first constructor that fills every parameter but leaves arguments over is
                // remembered, and it is used only if none takes every argument. With IService
                // registered, arguments ("a", 3) and constructors (IService, string) and (string),
                // the first is built and 3 is left over.
                if (args.Count == ctor.GetParameters().Length && allowUnused)
                    fallback ??= () => ctor.Invoke(args.ToArray());
            }

            if (fallback != null)
                return fallback();

            // CreateInstance<T>(key, args) catches this exception type to retry with the key as a
            // registration key.
            throw new ActivationException($"No constructor of {type.FullName} fits the given parameters.");
        }

        private bool IsRegistered(Type type, string key)
        {
            lock (sync)
                return factories.TryGetValue(type, out var registered) && registered.ContainsKey(key ?? DefaultKey);
        }

        private void Add(Type type, Func<object> factory, string key, bool createInstanceImmediately)
        {
            key ??= DefaultKey;
            lock (sync)
            {
                if (!factories.TryGetValue(type, out var registered))
                    factories[type] = registered = new Dictionary<string, Func<object>>();
                registered[key] = factory;
                // Registering a key again replaces its factory and drops its kept instance, so the
                // next request uses the new factory.
                if (instances.TryGetValue(type, out var created)) created.Remove(key);
            }

            if (createInstanceImmediately) GetInstance(type, key);
        }
    }
}
