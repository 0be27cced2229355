using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Core
{
    /// <summary>
    /// Реестр сервисов «тип → экземпляр». Сборки объявляют интерфейс своего сервиса и
    /// регистрируют его сами; ядро о них ничего не знает.
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly Dictionary<Type, object> Services = new();

        public static void Register<T>(T service) where T : class
        {
            // Null is rejected so TryGet success always means a usable instance.
            if (service == null) throw new ArgumentNullException(nameof(service));
            var type = typeof(T);
            // Double registration throws instead of silently replacing the first instance.
            if (Services.ContainsKey(type)) throw new InvalidOperationException($"Сервис {type.Name} уже зарегистрирован.");
            Services.Add(type, service);
        }

        public static T Get<T>() where T : class
        {
            // Lookup uses exactly T: a service registered as a concrete class won't be found under
            // its interface.
            if (Services.TryGetValue(typeof(T), out var service)) return (T)service;
            throw new InvalidOperationException($"Сервис {typeof(T).Name} не зарегистрирован.");
        }

        public static bool TryGet<T>(out T service) where T : class
        {
            if (Services.TryGetValue(typeof(T), out var found))
            {
                service = (T)found;
                return true;
            }

            service = null;
            return false;
        }

        public static bool Unregister<T>() where T : class => Services.Remove(typeof(T));
        public static void Clear() => Services.Clear();

        /// <summary>
        /// Статика может пережить перезапуск Play Mode в редакторе: реестр очищается, чтобы не
        /// отдавать сервисы прошлой сессии.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnPlay() => Services.Clear();
    }
}
