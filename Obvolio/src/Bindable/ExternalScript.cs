/*
 * Offers a target-only binding class, "global.externalScript", shown as "Execute Command", whose
 * only instance is itself. It exposes two action points: External Script, a Command point that
 * takes an external-script parameter, and UI Command, a Trigger point that takes a UI-command
 * parameter. There are no indices, and its value reads, ranges and index formatting throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;

namespace Obvolio.Bindable
{
    class ExternalScript : IBindingClass, IBindableValue
    {
        IEnumerable<string> IBindingClass.AliasNames
        {
            get { yield break; }
        }

        IBindingClass IBindable.Class
        {
            get { return this; }
        }

        string IBindable.DisplayName
        {
            get { return Translation.T("Execute Command"); }
        }

        string IBindingClass.DisplayName
        {
            get { return Translation.T("Execute Command"); }
        }

        /// <summary>
        /// With IsSource false and no source points, GetBindingPoints yields nothing unless targets
        /// is true.
        /// </summary>
        bool IBindingClass.IsSource
        {
            get { return false; }
        }

        bool IBindingClass.IsTarget
        {
            get { return true; }
        }

        string IBindingClass.Name
        {
            get { return "global.externalScript"; }
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            return this;
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new InvalidOperationException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        VariableRange IBindableValue.GetBindableRange(long bindingPoint)
        {
            throw new InvalidOperationException();
        }

        float IBindableValue.GetBindableValue(long bindingPoint)
        {
            throw new InvalidOperationException();
        }

        string IBindable.GetBindingPointPickerTitle(bool target)
        {
            return Translation.T("Action");
        }

		/// <summary>
		/// Implicit values 0 and 1 become the binding-point ids, cast through int; reordering the
		/// members swaps the two ids.
		/// </summary>
		enum ID
		{
			ExternalScript,
			UICommand,
		}

        IEnumerable<BindingPoint> IBindable.GetBindingPoints(bool sources, bool targets)
        {
            if (targets)
			{
				yield return new BindingPoint((int)ID.ExternalScript, "execute", Translation.T("External Script"), BindingPointKind.Command) { ParameterKind = BindingPointParameterKind.ExternalScript };
				yield return new BindingPoint((int)ID.UICommand, "uiCommand", Translation.T("UI Command"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.UICommand };
			}
        }


        /// <summary>
        /// Zero indices mean CreateInstance ignores its argument and the index methods below are
        /// not part of normal use.
        /// </summary>
        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new InvalidOperationException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new InvalidOperationException();
        }

        void IBindableValue.SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
        }

    }
}
