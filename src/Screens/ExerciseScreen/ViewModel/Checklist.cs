/*
 * Reduces an ordered list of readiness checks to one bindable status. UpdateProperties finds the
 * first item whose predicate fails and copies its label, warning flag and action into the
 * checklist; if none fail, the checklist is ready. Items are added or cleared separately, and
 * readiness is only recomputed when UpdateProperties runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;

namespace Galroza.Screens.ExerciseScreen.ViewModel
{
    public class Checklist : BindableBase
    {
        private string _label;
        private Action _thingToDo;
        private List<ChecklistItem> _items;
        private bool _isReady;
        private bool _isWarning;

        internal Checklist()
        {
            Items = new List<ChecklistItem>();
        }

        public string Label
        {
            get => _label;
            private set => SetProperty(ref _label, value);
        }

        internal Action ThingToDo
        {
            get => _thingToDo;
            private set => SetProperty(ref _thingToDo, value);
        }

        private List<ChecklistItem> Items
        {
            get => _items;
            // Setting the list re-evaluates readiness; the constructor's empty list makes the
            // checklist ready.
            set
            {
                _items = value;
                UpdateProperties();
            }
        }

        public bool IsReady
        {
            get => (_isReady);
            private set => SetProperty(ref _isReady, value);
        }

        internal void UpdateProperties()
        {
            // Items are checked in insertion order, and FirstOrDefault stops at the first failing
            // predicate, so later predicates are not invoked. Example: A ready, B not ready with
            // warning, C not ready gives Label B, IsWarning true, IsReady false.
            var item = Items.FirstOrDefault(it => it.IsReady.Invoke() == false);
            if (item == null)
            {
                // When every item passes, Label, IsWarning and ThingToDo keep the values from the
                // last failing item.
                IsReady = true;
                return;
            }

            IsWarning = item.IsWarning;
            Label = item.Label;
            ThingToDo = item.ActionToPerform;
            IsReady = false;
        }

        /// <summary>
        /// Adding or clearing items does not re-evaluate readiness; callers must call
        /// UpdateProperties afterwards for IsReady to reflect the change.
        /// </summary>
        internal void AddItem(ChecklistItem item)
        {
            Items.Add(item);
        }

        internal void Reset()
        {
            Items.Clear();
        }

        public bool IsWarning
        {
            get => _isWarning;
            set => SetProperty(ref _isWarning, value);
        }
    }

    /// <summary>
    /// Immutable entry whose IsReady is a delegate rather than a stored value, so readiness is
    /// recomputed on every UpdateProperties call.
    /// </summary>
    internal class ChecklistItem
    {
        internal ChecklistItem(string label, Func<bool> isReady, bool isWarning, Action actionToPerform)
        {
            Label = label;
            IsReady = isReady;
            ActionToPerform = actionToPerform;
            IsWarning = isWarning;
        }

        internal bool IsWarning { get; }
        internal string Label { get; }
        internal Func<bool> IsReady { get; }
        internal Action ActionToPerform { get; }
    }
}
