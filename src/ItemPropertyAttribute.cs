/*
 * Attribute that marks item property members as required and gives them a display Name, which is
 * stored in _displayName.
 */
using System;

namespace Derelicts
{
    public class ItemPropertyAttribute : Attribute
    {
        private bool _isRequired;
        private string _displayName;

        public bool IsRequired
        {
            get { return _isRequired; }
            set { _isRequired = value; }
        }

        public string Name
        {
            get { return _displayName; }
            set { _displayName = value; }
        }
    }
}
