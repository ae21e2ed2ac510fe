/*
 * Keeps a set of T in memory and mirrors it into Application.Current.Properties under IndexKey,
 * stored as the UTF-8 bytes of its JSON form. The constructor loads the saved set once. Contains,
 * Count and enumeration then read only the in-memory set, while Add, Remove and Clear rewrite the
 * whole stored value and ask the application to save its properties. Two instances built with the
 * same key hold separate copies, and whichever writes last decides what is stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace SolraFen.Common
{
    public class PersistentHashSet<T>: ICollection<T>, IEnumerable<T>
    {
        /// <summary>
        /// In-memory copy that every member reads from; when the constructor completes, it is never
        /// null.
        /// </summary>
        HashSet<T> LocalHashSet;
        private string IndexKey { get;}

        public PersistentHashSet(string IndexKey)
        {
            this.IndexKey = IndexKey;
            if(!Xamarin.Forms.Application.Current.Properties.ContainsKey(IndexKey))
            {
                LocalHashSet = new HashSet<T>();
                return;
            }
            try
            {
                // The stored value must be a byte array holding UTF-8 JSON. Only JsonException is
                // caught, so any other failure here propagates out of the constructor.
                string json = Encoding.UTF8.GetString((byte[])Application.Current.Properties[IndexKey]);
                LocalHashSet = JsonConvert.DeserializeObject<HashSet<T>>(json);
            }
            catch (JsonException)
            {
                LocalHashSet = null;
            }
            // Covers both a caught parse error and a stored JSON null, which deserializes to null,
            // so in either case the set starts empty.
            if (LocalHashSet == null)
            {
                LocalHashSet = new HashSet<T>();
            }
        }

        /// <summary>
        /// Serializes the entire set on every change, so the cost grows with the set's size. The
        /// save is started without waiting for it to finish.
        /// </summary>
        private void UpdatePersistentData()
        {
            Application.Current.Properties[IndexKey] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(LocalHashSet));
            Application.Current.SavePropertiesAsync();
        }

        public int Count
        {
            get
            {
                return LocalHashSet.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public void Add(T item)
        {
            LocalHashSet.Add(item);
            UpdatePersistentData();
        }

        public void Clear()
        {
            LocalHashSet.Clear();
            UpdatePersistentData();
        }

        public bool Contains(T item)
        {
            return LocalHashSet.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            LocalHashSet.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Persists even when the item was absent and nothing changed; the return value still
        /// reports whether it was removed.
        /// </summary>
        public bool Remove(T item)
        {
            bool res = LocalHashSet.Remove(item);
            UpdatePersistentData();
            return res;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return LocalHashSet.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return LocalHashSet.GetEnumerator();
        }
    }
}
