// Stand-in for Telbedor.Common.Singleton<T> (Telbedor library): one instance of T, made on first use.
using System;

namespace Telbedor.Common
{
    public abstract class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance =
            new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), nonPublic: true));

        public static T Instance => _instance.Value;
    }
}
