using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SymeBex.Extras
{
    /// <summary>
    /// A dictionary that a view can bind to: each change raises CollectionChanged (as a reset,
    /// since entries have no fixed place) and PropertyChanged for Count and the indexer.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly Dictionary<TKey, TValue> items = new();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Count => items.Count;

        public bool IsReadOnly => false;

        public ICollection<TKey> Keys => items.Keys;

        public ICollection<TValue> Values => items.Values;

        /// <summary>
        /// Setting a key adds it when it is not there yet.
        /// </summary>
        public TValue this[TKey key]
        {
            get => items[key];
            set
            {
                items[key] = value;
                OnChanged();
            }
        }

        /// <summary>
        /// A key that is already there throws, as with Dictionary.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            items.Add(key, value);
            OnChanged();
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public void Clear()
        {
            items.Clear();
            OnChanged();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)items).Contains(item);

        public bool ContainsKey(TKey key) => items.ContainsKey(key);

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)items).CopyTo(array, arrayIndex);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Remove(TKey key)
        {
            if (!items.Remove(key))
                return false;
            OnChanged();
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            if (!((ICollection<KeyValuePair<TKey, TValue>>)items).Remove(item))
                return false;
            OnChanged();
            return true;
        }

        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);

        private void OnChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
