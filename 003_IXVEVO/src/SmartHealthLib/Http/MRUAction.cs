using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace IXVEVO.SmartHealthLib.Http
{
    /// <summary>
    /// Keeps the item that last succeeded in an XML file (DataContract), so the next run tries it
    /// first.
    /// </summary>
    internal class MRUXmlFileStore<T> where T : class
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(MRUXmlFileStore<T>));
        private readonly string filePath;

        public MRUXmlFileStore(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Null when nothing is stored or the file cannot be read.
        /// </summary>
        public T Load()
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }
                using (FileStream stream = File.OpenRead(filePath))
                {
                    return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (Exception e)
            {
                LOG.Debug($"Unable to read {filePath}: {e.Message}");
                return null;
            }
        }

        public void Save(T item)
        {
            try
            {
                using (FileStream stream = File.Create(filePath))
                {
                    new DataContractSerializer(typeof(T)).WriteObject(stream, item);
                }
            }
            catch (Exception e)
            {
                LOG.Debug($"Unable to write {filePath}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Tries an action on each item, the most recently successful first, until one succeeds; that
    /// one is stored as the most recent.
    /// </summary>
    internal class MRUAction<T> where T : class
    {
        private readonly List<T> items;
        private readonly IEqualityComparer<T> comparer;
        private readonly MRUXmlFileStore<T> store;

        public MRUAction(List<T> items, IEqualityComparer<T> comparer, MRUXmlFileStore<T> store)
        {
            this.items = items;
            this.comparer = comparer;
            this.store = store;
        }

        /// <summary>
        /// Yields each item once the action has run on it; stops after the first success.
        /// </summary>
        public IEnumerable<T> TryNextAction(Func<T, bool> action)
        {
            T recent = store.Load();
            IEnumerable<T> ordered = recent == null ? items : items.OrderBy(item => comparer.Equals(item, recent) ? 0 : 1);
            foreach (T item in ordered.ToList())
            {
                bool succeeded = action(item);
                yield return item;
                if (succeeded)
                {
                    store.Save(item);
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Proxy entries are the same when their source and addresses are.
    /// </summary>
    internal class ProxyObjectComparer : IEqualityComparer<ProxyList>
    {
        public bool Equals(ProxyList x, ProxyList y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }
            return x.ProxyType == y.ProxyType && x.ListOfProxy.SequenceEqual(y.ListOfProxy);
        }

        public int GetHashCode(ProxyList obj)
        {
            return (obj.ProxyType ?? string.Empty).GetHashCode();
        }
    }
}
