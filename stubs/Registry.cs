// Stand-in for the host framework's service registry: the framework that loads the module cannot
// be had here, so this holds only what the module, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Intel.Composite.Interface
{
    public interface IModule
    {
        void Initialize();
    }

    public enum EMultiplicity
    {
        ZeroOrMore
    }

    internal interface IDefaultParameter
    {
        object DefaultValue { get; }
    }

    /// <summary>
    /// Stands among the constructor arguments of a registration for the node that the service is
    /// resolved for.
    /// </summary>
    public class DefaultParameter<T> : IDefaultParameter
    {
        private readonly T _defaultValue;

        public DefaultParameter(T defaultValue)
        {
            _defaultValue = defaultValue;
        }

        object IDefaultParameter.DefaultValue
        {
            get { return _defaultValue; }
        }
    }

    public interface IServiceRegistry
    {
        void RegisterService<T>(T instance);
        void RegisterServiceTypeByDiscriminator<TService, TImpl, TParam>(EMultiplicity multiplicity, Func<TParam, string> discriminator, params object[] constructorArguments) where TImpl : TService;
        void RegisterServiceType<TService, TImpl, TAlso>(EMultiplicity multiplicity) where TImpl : TService, TAlso;
        T GetService<T>();
        T GetService<T>(object node);
    }

    public class ServiceRegistry : IServiceRegistry
    {
        // Each service type answers through one resolver, given the node asked for (or null).
        private readonly Dictionary<Type, Func<object, object>> _resolvers = new Dictionary<Type, Func<object, object>>();

        public void RegisterService<T>(T instance)
        {
            _resolvers[typeof(T)] = node => instance;
        }

        public void RegisterServiceTypeByDiscriminator<TService, TImpl, TParam>(EMultiplicity multiplicity, Func<TParam, string> discriminator, params object[] constructorArguments) where TImpl : TService
        {
            Dictionary<string, object> instances = new Dictionary<string, object>();
            _resolvers[typeof(TService)] = node =>
            {
                if (!(node is TParam))
                {
                    return null;
                }

                string key = discriminator((TParam)node);
                object instance;
                if (!instances.TryGetValue(key, out instance))
                {
                    object[] arguments = constructorArguments
                        .Select(a => a is IDefaultParameter ? node ?? ((IDefaultParameter)a).DefaultValue : a)
                        .ToArray();
                    instance = instances[key] = _Create(typeof(TImpl), arguments);
                }
                return instance;
            };
        }

        public void RegisterServiceType<TService, TImpl, TAlso>(EMultiplicity multiplicity) where TImpl : TService, TAlso
        {
            object instance = null;
            _resolvers[typeof(TService)] = _resolvers[typeof(TAlso)] = node => instance ?? (instance = _Create(typeof(TImpl), new object[0]));
        }

        public T GetService<T>()
        {
            return GetService<T>(null);
        }

        public T GetService<T>(object node)
        {
            Func<object, object> resolver;
            return _resolvers.TryGetValue(typeof(T), out resolver) ? (T)resolver(node) : default(T);
        }

        private static object _Create(Type type, object[] arguments)
        {
            // A constructor's own exception reaches the caller unwrapped.
            return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DoNotWrapExceptions,
                                            null, arguments, null);
        }
    }
}
