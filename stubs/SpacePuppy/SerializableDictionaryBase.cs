// Stands in for spacepuppy's SerializableDictionaryBase: a Dictionary whose entries Unity serializes as key and value arrays.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace com.spacepuppy.Collections
{
    [Serializable]
    public abstract class SerializableDictionaryBase<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
    {
        [SerializeField] TKey[] _keys;
        [SerializeField] TValue[] _values;

        public void OnBeforeSerialize()
        {
            _keys = new TKey[Count];
            _values = new TValue[Count];
            Keys.CopyTo(_keys, 0);
            Values.CopyTo(_values, 0);
        }

        public void OnAfterDeserialize()
        {
            if (_keys == null || _values == null) return;
            Clear();
            for (int i = 0; i < Math.Min(_keys.Length, _values.Length); i++) this[_keys[i]] = _values[i];
            _keys = null;
            _values = null;
        }
    }
}
