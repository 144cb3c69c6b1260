/*
 * Keeps one value per enum key and exposes it through a lenient indexer, a strict GetValue and a
 * foreach-compatible enumerator. All three read and write the same private dictionary.
 */
using System;
using System.Collections.Generic;

namespace CommonClasses.Consts
{
    public class Const<TKey, TValue> where TKey : struct, Enum
    {
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();

        /// <summary>
        /// Reading a missing key does not throw. The getter converts an empty string to TValue
        /// instead, which gives an empty string when TValue is string.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                if (_values.ContainsKey(key))
                {
                    return ConvertValue<TValue>(_values[key]);
                }
                return ConvertValue<TValue>("");
            }
            set
            {
                
                _values[key] = ConvertValue<TValue>(value);
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the key is already present, whereas the
        /// indexer setter overwrites the existing value.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            _values.Add(key, value);
        }

        public TValue GetValue(TKey key)
        {
            if (_values.ContainsKey(key))
            {
                return _values[key];
            }
            else
            {
                throw new KeyNotFoundException("The specified key was not found.");
            }
        }

        /// <summary>
        /// Returns the value unchanged when it already is T, otherwise tries Convert.ChangeType.
        /// Only an InvalidCastException from that attempt is rewrapped as ArgumentException.
        /// </summary>
        private T ConvertValue<T>(object value)
        {
            if (value is T)
            {
                return (T)value;
            }
            else
            {
                try
                {
                    return (T)Convert.ChangeType(value, typeof(T));
                }
                catch (InvalidCastException)
                {
                    throw new ArgumentException($"Cannot convert value of type {value.GetType()} to {typeof(T)}");
                }
            }
        }

        /// <summary>
        /// This public method lets foreach iterate the class by pattern, although the class itself
        /// implements no enumerable interface.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }
    }
}
