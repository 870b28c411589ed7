/*
 * Wraps a native dictionary handle as a string-to-string IDictionary, where every read and write
 * goes straight to native calls and no managed copy is kept. Most members build on enumeration.
 * GetEnumerator walks indices 0 to Count-1 through GetKeyValuePair, and Keys, Values, ContainsKey
 * and CopyTo all use that walk. Lookup by key and assignment use separate by-key native calls
 * instead. Clearing and removing entries throw NotSupportedException.
 */
namespace BrimerelFisher.Licensing.FlexNet
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Represents a dictionary of key-value pairs managed by a licensing transaction. Note this is NOT the same as
    /// .NET's Dictionary{TKey}. This class wraps a native transaction dictionary handle.
    /// </summary>
    internal class TransactionDictionary : IDictionary<string, string>
    {
        #region Native Methods

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranDictionaryGetCount(
            IntPtr dictionaryHandle,
            out uint count);

        /// <summary>
        /// Key and value come back as pointers to native ANSI strings, which GetKeyValuePair
        /// converts.
        /// </summary>
        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranDictionaryGetByIndex(
            IntPtr dictionaryHandle,
            uint index,
            out IntPtr key,
            out IntPtr value);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranDictionaryGetByKey(
            IntPtr dictionaryHandle,
            string key,
            out IntPtr value);

        [DllImport(
            "BrimerelFisher.Licensing.Interop.dll",
            CallingConvention = CallingConvention.Cdecl,
            CharSet = CharSet.Ansi)]
        private static extern bool flxActTranDictionarySetByKey(
            IntPtr dictionaryHandle,
            string key,
            string value);

        #endregion

        /// <summary>
        /// Set once by the constructor and never zero; nothing in this class releases it.
        /// </summary>
        private readonly IntPtr _handle;

        /// <summary>
        /// The getter throws ArgumentException when the key is absent, where TryGetValue would
        /// return false instead. Both Add overloads go through the setter.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string value;

                if (!this.TryGetValue(key, out value))
                {
                    throw new ArgumentException(String.Format("No value with key {0} exists.", key));
                }

                return value;                
            }
            
            set
            {
                flxActTranDictionarySetByKey(_handle, key, value);
            }
        }

        /// <summary>
        /// Each read enumerates the whole native dictionary into a new array, so a collection
        /// obtained earlier does not see later changes.
        /// </summary>
        public ICollection<string> Keys { get { return this.Select(kvp => kvp.Key).ToArray(); } }
        public ICollection<string> Values { get { return this.Select(kvp => kvp.Value).ToArray(); } }

        /// <summary>
        /// A zero handle is rejected here, so every native call below receives a non-zero handle.
        /// </summary>
        public TransactionDictionary(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                throw new ArgumentException("Handle cannot be zero.", "handle");
            }

            _handle = handle;
        }

        /// <summary>
        /// Reads the pair at a zero-based position. The index is cast to uint, so callers keep it
        /// within 0 to Count-1, as GetEnumerator does.
        /// </summary>
        private KeyValuePair<string, string> GetKeyValuePair(int index)
        {
            IntPtr key, value;
            
            if (!flxActTranDictionaryGetByIndex(_handle, (uint) index, out key, out value))
            {
                throw new TransactionException(String.Format("Unable to get value at index {0}.", index));
            }

            // A zero pointer converts to null here rather than throwing.
            var keyAsString = Marshal.PtrToStringAnsi(key);
            var valueAsString = Marshal.PtrToStringAnsi(value);

            return new KeyValuePair<string, string>(keyAsString, valueAsString);
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Count is re-read from native code at each loop test. With 3 entries this yields
            // indices 0, 1 and 2, with one by-index call each.
            for (var i = 0; i < this.Count; i++)
            {
                yield return this.GetKeyValuePair(i);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// No duplicate-key check is made here; the native set call decides what happens to an
        /// existing key.
        /// </summary>
        public void Add(KeyValuePair<string, string> item)
        {
            this[item.Key] = item.Value;
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only item.Key is compared. A pair whose value differs still counts as contained when its
        /// key exists.
        /// </summary>
        public bool Contains(KeyValuePair<string, string> item)
        {
            return this.ContainsKey(item.Key);
        }

        /// <summary>
        /// Takes a snapshot by enumeration and copies it. With 3 pairs and arrayIndex 2, the array
        /// needs a length of at least 5, or Array.Copy throws.
        /// </summary>
        public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
        {
            var pairs = this.ToArray();

            Array.Copy(pairs, 0, array, arrayIndex, pairs.Length);
        }

        public bool Remove(KeyValuePair<string, string> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Queried from native code on every read, with the unsigned result cast to int.
        /// </summary>
        public int Count
        {
            get
            {
                uint count;

                flxActTranDictionaryGetCount(_handle, out count);

                return (int)count;
            }
        }

        public bool IsReadOnly { get { return false; } }

        /// <summary>
        /// Scans by enumeration, making one by-index native call per entry until Any finds a match,
        /// unlike TryGetValue, which asks by key directly.
        /// </summary>
        public bool ContainsKey(string key)
        {
            return this.Any(kvp => kvp.Key == key);
        }

        public void Add(string key, string value)
        {
            this[key] = value;
        }

        public bool Remove(string key)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Makes a single by-key native lookup. On failure, value is null and false is returned; on
        /// success, the native ANSI string is copied into a managed string.
        /// </summary>
        public bool TryGetValue(string key, out string value)
        {
            IntPtr valuePointer;
            var retVal = flxActTranDictionaryGetByKey(_handle, key, out valuePointer);
            value = retVal ? Marshal.PtrToStringAnsi(valuePointer) : null;
            return retVal;
        }
    }
}
