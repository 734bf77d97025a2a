using System.Collections.Generic;

namespace DraleLin.Interfaces
{
    /// <summary>
    /// Helper class holding a key and a value
    /// </summary>
    /// <typeparam name="TKey">The type of the key</typeparam>
    /// <typeparam name="TValue">The type of the value</typeparam>
    public class KeyValuePair <TKey, TValue>
    {
        #region Variables

        private TKey key;
        private TValue value;

        #endregion Variables

        #region Properties
        public TValue Value
        {
            get { return value; }
        }

        public TKey Key
        {
            get { return key; }
        }
        #endregion Properties

        #region Constructors
        public KeyValuePair(TKey key, TValue value)
        {
            this.key = key;
            this.value = value;
        }

        #endregion Constructors


        
    }
}
