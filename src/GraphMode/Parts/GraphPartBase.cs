/*
 * Base control for graph parts that holds a reference to the parent Graph and forwards that
 * graph's GraphWidthChanged event to the virtual GraphWidthChanged hook. SetParentGraph and
 * OnLoaded subscribe to the event, and the Unloaded handler calls Dispose, which unsubscribes.
 * Subclasses supply UpdateHorizontal, UpdateVertical and GraphWidthChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Galroza.Util;

namespace Galroza.GraphMode.Parts
{
    /// <summary>
    /// Base type for graph objects to simplify handling the witdth.
    /// </summary>
    public class GraphPartBase : Control, IGraphPart, ISetParentGraph, IDisposable
    {
        protected Graph ParentGraph;
        private readonly string _randomName;

        protected GraphPartBase()
        {
            // The per-instance identifier is used only by ToString, so instances of the same type
            // can be told apart in debug output.
            _randomName = GuidUtil.CreateGuid();
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
        }

        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ParentGraph != null)
            {
                // Removing before adding leaves a single subscription when Loaded fires again, or
                // when SetParentGraph has already subscribed. Removing a handler that is not
                // attached does nothing.
                RemoveGraphWidthChangedListener();
                ParentGraph.GraphWidthChanged += HandleGraphWidthChanged;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Unloading detaches from the parent graph, and OnLoaded reattaches if the part is
            // loaded again.
            Dispose();
        }

        private void RemoveGraphWidthChangedListener()
        {
            if (ParentGraph != null)
            {
                ParentGraph.GraphWidthChanged -= HandleGraphWidthChanged;
            }
        }

        public void SetParentGraph(Graph parentGraph)
        {
            // Detach from the previous graph first, so a part moved to another graph stops
            // receiving the old graph's width events.
            RemoveGraphWidthChangedListener();
            ParentGraph = parentGraph;
            ParentGraph.GraphWidthChanged += HandleGraphWidthChanged;
        }

        private void HandleGraphWidthChanged(object sender, EventArgs args)
        {
            GraphWidthChanged();
        }

        public virtual void UpdateHorizontal()
        {
            // The base versions throw, so calling any of these three on a subclass that doesn't
            // override them raises NotImplementedException.
            throw new NotImplementedException("Implement in child classes!");
        }

        public virtual void UpdateVertical()
        {
            throw new NotImplementedException("Implement in child classes!");
        }

        protected virtual void GraphWidthChanged()
        {
            throw new NotImplementedException("Implement in child classes!");
        }

        public override string ToString()
        {
            return GetType().Name + ": " + _randomName;
        }

        public virtual void Dispose()
        {
            RemoveGraphWidthChangedListener();
        }
    }
}
