// Stands in for Nancy 1.x's TinyIoC container (not served here), written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Nancy.TinyIoc
{
    public class NamedParameterOverloads : Dictionary<string, object>
    {
    }

    /// <summary>
    /// Registrations by type, as factories or singletons; a request container falls back on the
    /// application's. An unregistered class is built through its largest constructor whose
    /// arguments resolve, and an interface through its one implementation in the loaded
    /// assemblies.
    /// </summary>
    public class TinyIoCContainer
    {
        private readonly TinyIoCContainer parent;
        private readonly Dictionary<Type, Func<TinyIoCContainer, object>> registrations = new Dictionary<Type, Func<TinyIoCContainer, object>>();

        public TinyIoCContainer()
        {
        }

        private TinyIoCContainer(TinyIoCContainer parent)
        {
            this.parent = parent;
        }

        public TinyIoCContainer GetChildContainer()
        {
            return new TinyIoCContainer(this);
        }

        public RegisterOptions Register<T>() where T : class
        {
            return new RegisterOptions(this, typeof(T));
        }

        public RegisterOptions Register<T>(Func<TinyIoCContainer, NamedParameterOverloads, T> factory) where T : class
        {
            lock (registrations)
            {
                registrations[typeof(T)] = c => factory(c, new NamedParameterOverloads());
            }
            return new RegisterOptions(this, typeof(T));
        }

        public T Resolve<T>() where T : class
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            object result;
            if (!TryResolve(type, out result))
            {
                // This stub throws InvalidOperationException for a type it cannot resolve, where
                // TinyIoC throws its own TinyIoCResolutionException.
                throw new InvalidOperationException("Unable to resolve type: " + type.FullName);
            }
            return result;
        }

        private bool TryResolve(Type type, out object result)
        {
            Func<TinyIoCContainer, object> factory = null;
            for (TinyIoCContainer c = this; c != null && factory == null; c = c.parent)
            {
                lock (c.registrations)
                {
                    c.registrations.TryGetValue(type, out factory);
                }
            }
            if (factory != null)
            {
                result = factory(this);
                return true;
            }
            Type implementation = FindImplementation(type);
            result = implementation == null ? null : Construct(implementation);
            return result != null;
        }

        private static Type FindImplementation(Type type)
        {
            if (type.IsPrimitive || type == typeof(string) || type.IsValueType)
            {
                return null;
            }
            if (!type.IsAbstract)
            {
                return type;
            }
            Type[] found = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(TypesOf)
                .Where(t => type.IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .ToArray();
            return found.Length == 1 ? found[0] : null;
        }

        /// <summary>
        /// The types of an assembly, less those that cannot be loaded.
        /// </summary>
        internal static Type[] TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        internal object Construct(Type type)
        {
            foreach (ConstructorInfo ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                ParameterInfo[] parameters = ctor.GetParameters();
                object[] args = new object[parameters.Length];
                bool resolved = true;
                for (int i = 0; i < parameters.Length && resolved; i++)
                {
                    resolved = TryResolve(parameters[i].ParameterType, out args[i]);
                }
                if (resolved)
                {
                    return ctor.Invoke(args);
                }
            }
            return null;
        }

        public class RegisterOptions
        {
            private readonly TinyIoCContainer container;
            private readonly Type type;

            public RegisterOptions(TinyIoCContainer container, Type type)
            {
                this.container = container;
                this.type = type;
                lock (container.registrations)
                {
                    // An existing registration is kept here, whereas TinyIoC's Register replaces
                    // it. A fresh registration builds a new instance on each resolve until
                    // AsSingleton is called, whereas TinyIoC registers a concrete class as a
                    // singleton by default.
                    if (!container.registrations.ContainsKey(type))
                    {
                        container.registrations[type] = c => c.Construct(type);
                    }
                }
            }

            /// <summary>
            /// The first resolve builds the one instance that every later resolve gets.
            /// </summary>
            public RegisterOptions AsSingleton()
            {
                object instance = null;
                object instanceLock = new object();
                // This stub turns any factory into a singleton, a delegate factory included,
                // whereas TinyIoC throws a registration exception when asked to make a delegate
                // registration a singleton.
                Func<TinyIoCContainer, object> factory = container.registrations[type];
                lock (container.registrations)
                {
                    container.registrations[type] = c =>
                    {
                        lock (instanceLock)
                        {
                            return instance ?? (instance = factory(container));
                        }
                    };
                }
                return this;
            }
        }
    }
}
