using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using System.Reflection;

namespace Obvolio
{
    /// <summary>
    /// Interface for mapping between unique ids and the instance ids used by bindings
    /// </summary>
    public interface IBindableIdRemapping
    {
        // Convert from unique id to temporary instance id used by binding infrastructure
        long IdFromUnique(bool target, string uniqueID);

        // Convert from temporary instance id to unique id
        string UniqueFromId(bool target, long id);
    }

    public interface IObjectWithDescription
    {
        /// <summary>
        /// Gets a description of this object
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Occurs when the description changes
        /// </summary>
        event Action DescriptionChanged;

        /// <summary>
        /// Occurs just before the object becomes detached from its parent
        /// </summary>
        event Action Detached;
    }

    public interface IObjectWithContextMenuDescription
    {
        /// <summary>
        /// Gets a description for a context menu item
        /// </summary>
        string ContextMenuDescription { get; }
    }

    public interface IObjectWithMidiFilter : IObjectWithDescription
    {
        MidiFilter MidiFilter { get; }
    }

    public interface IObjectWithMidiMonitor : IObjectWithDescription
    {
        IEnumerable<string> EnumProbePointNames();
        int DefaultProbePoint { get; }

        void StartMonitoring(int probePoint, Action<MidiEvent> callback);
        void StopMonitoring(int probePoint);
    }

    /// <summary>
    /// Interface defining a bindable value
    /// </summary>
    public interface IBindableValue : IBindable
    {
        /// <summary>
        /// Sets the value
        /// </summary>
        /// <param name="bindingPoint">The binding point ID</param>
        /// <param name="value">The new value</param>
        void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param);

        /// <summary>
        /// Gets the value of a binding point.
        /// </summary>
        /// <param name="bindingPoint">The binding point ID</param>
        float GetBindableValue(long bindingPoint);

        /// <summary>
        /// Gets the range of a binding point
        /// </summary>
        /// <returns>A VariableRange object describing the range of this value</returns>
        VariableRange GetBindableRange(long bindingPoint);
    }




    public interface IIndexedBindable
    {
        /// <summary>
        /// Notifies the object that its indexing may have changed.
        /// </summary>
        void OnObjectIndiciesChanged();
    }

    public interface IBindableEventListener
    {
        /// <summary>
        /// Invoke the binding
        /// </summary>
        void OnInvokeBinding();

        /// <summary>
        /// Invoke the binding with a parameter
        /// </summary>
        void OnInvokeBinding(float value);

        void OnInvokeBinding(object value);
    }

    /// <summary>
    /// Interface defining a bindable event
    /// </summary>
    public interface IBindableEventSource : IBindable
    {
        /// <summary>
        /// Registers a binding listener to this event
        /// </summary>
        /// <param name="bindingPoint">The binding point ID that should be sent to the listener for identification purposes</param>
        /// <param name="listener">The listener</param>
        void Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener);

        /// <summary>
        /// Revokes a previously registered listener
        /// </summary>
        /// <param name="listener">The listener to revoke</param>
        void Revoke(IBindableEventListener listener);
    }

    public interface IBindableParameters
    {
        /// <summary>
        /// ParseParameter and FormatParameter are expected to round-trip the same integer.
        /// </summary>
        int ParseParameter(string str);
        string FormatParameter(int param);
    }

    public interface IBindableParametersPopup : IBindableParameters
    {
        IEnumerable<int> EnumParameters();
        string FormatParameterTransient(int param);
        string ParameterPopupTitle { get; }
    }

    public interface IBindableWithParameters
    {
        IBindableParameters GetParameters(long bindingPoint);
    }


    public interface IBindableTriggerSource 
    {
        /// <summary>
        /// Returns whether the invoked trigger matches the bound one; value is passed by ref so it
        /// can be rewritten for the listener.
        /// </summary>
        bool MapTriggerValue(long BoundBindingPointID, int BoundParameter, long InvokedBindingPointID, int InvokedParameter, ref float value);
    }

    public interface IBindableObjectValue : IBindable
    {
        object GetBindableObjectValue(long bindingPoint);
    }

    public interface IBindableMidiTarget : IBindable
    {
        IMidiTarget GetMidiTarget();
    }

    public interface IBindableMidiSource : IBindable
    {
        MidiControllerHook GetMidiControllerHook();
    }


    public interface IBindableValueChangeSource : IBindable
    {
        BindingValueChangeSource ValueChangeSource { get; }
    }

    public interface IBindingClass
    {
        /// <summary>
        /// Gets the name of this class
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the display name of this class
        /// </summary>
        string DisplayName { get; }

        IEnumerable<string> AliasNames { get; }

        /// <summary>
        /// True if this is a source of bindings
        /// </summary>
        bool IsSource { get; }

        /// <summary>
        /// True if this is a target of bindings
        /// </summary>
        bool IsTarget { get; }

        /// <summary>
        /// Gets the number of indexes required to create an instance of this class
        /// </summary>
        int GetIndexCount();

        /// <summary>
        /// Gets the display name for a given index
        /// </summary>
        string GetIndexDisplayName(int index);

        /// <summary>
        /// Gets an enumerable collection of values valid for one index
        /// </summary>
        /// <param name="index">The index being asked about</param>
        /// <param name="currentValues">The values of the currently selected values for each index (as best known at this point)</param>
        IEnumerable<object> GetIndexValues(int index, object[] currentValues);

        /// <summary>
        /// parsable selects text that ParseIndex can read back instead of display text.
        /// </summary>
        string FormatIndex(int index, object indexValue, bool parsable);
        object ParseIndex(int index, string indexValue);

        /// <summary>
        /// Creates a new instance of the bindable class defined by this class
        /// </summary>
        IBindable CreateInstance(object[] indicies);
    }

    /// <summary>
    /// The underlying base interface for all bindable objects
    /// </summary>
    public interface IBindable
    {
        /// <summary>
        /// Gets the display name of this object
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Gets the "pick a binding point" title for this source/target.
        /// </summary>
        /// <param name="target">True if asking for a target binding point title, or false if a "source" binding point title is required</param>
        string GetBindingPointPickerTitle(bool target);

        /// <summary>
        /// Gets an enumerable collection of the bindable points on the object
        /// </summary>
        IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets);

        /// <summary>
        /// Gets the class object for this bindable
        /// </summary>
        IBindingClass Class { get; }
    }



    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum MetronomeSoundsKind
    {
        Classic,
        Modern,
        Custom,
    }


    /// <summary>
    /// Interface for an object that exposes a collection of objects
    /// </summary>
    public interface IObjectWithObjects
    {
        IEnumerable<object> GetObjects();
    }


}
