/*
 * Gives one parameter of a PluginHost a property-style view keyed by its id. Every property except
 * Id and Index calls the matching host method with that id on each access, so nothing is cached
 * and each read reflects the host at that moment. Index is only stored and returned, and the host
 * calls use the id, never the index.
 */
namespace Obvolio.Core
{
    public class PluginParameter
    {
        private PluginHost _owner;
        private int _id;
        private int _index;

        internal PluginParameter(PluginHost owner, int index, int id)
        {
            _owner = owner;
            _index = index;
            _id = id;
        }

        public int Id
        {
            get { return _id; }
        }

        public int Index
        {
            get
            {
                return _index;
            }
        }

        public string Name
        {
            get
            {
                return _owner.getParameterName(_id);
            }
        }

        public bool CanAutomate
        {
            get
            {
                return _owner.canParameterBeAutomated(_id);
            }
        }

        public string Label
        {
            get
            {
                return _owner.getParameterLabel(_id);
            }
        }

        public int Steps
        {
            get
            {
                return _owner.getParameterSteps(_id);
            }
        }

        public string Units
        {
            get
            {
                return _owner.getParameterUnits(_id);
            }
        }

        public string DisplayValue
        {
            get
            {
                return _owner.getParameterDisplayValue(Id);
            }
        }

        public double Value
        {
            get
            {
                return _owner.getParameterValue(_id);
            }
            set
            {
                // The new value goes straight to the host; FireChange is a separate call to
                // fireParameterChanged.
                _owner.setParameterValue(_id, value);
            }
        }

        public void FireChange()
        {
            _owner.fireParameterChanged(_id);
        }
    }
}
