// Stands in for Prism (Prism.Wpf 6): Prism.Regions, named regions of views and navigation between them.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace Prism.Regions
{
    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public object this[string key]
        {
            get
            {
                foreach (var entry in _entries)
                {
                    if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                        return entry.Value;
                }
                return null;
            }
        }

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class NavigationContext
    {
        public NavigationContext(Uri uri, NavigationParameters parameters)
        {
            Uri = uri;
            // Parameters hold only what the caller passed; Prism's NavigationContext also adds the
            // query string of the URI to them.
            Parameters = parameters ?? new NavigationParameters();
        }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result)
        {
            Context = context;
            Result = result;
        }

        public NavigationResult(NavigationContext context, Exception error)
        {
            Context = context;
            Error = error;
            Result = false;
        }

        public NavigationContext Context { get; }

        public bool? Result { get; }

        public Exception Error { get; }
    }

    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
    }

    public interface IRegion
    {
        string Name { get; }

        IViewsCollection ActiveViews { get; }

        void Deactivate(object view);
    }

    public interface IRegionCollection
    {
        IRegion this[string regionName] { get; }
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);

        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback,
            NavigationParameters navigationParameters);
    }

    public class ViewsCollection : IViewsCollection
    {
        private readonly List<object> _views = new List<object>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        internal bool Contains(object view)
        {
            return _views.Contains(view);
        }

        internal void Add(object view)
        {
            if (_views.Contains(view))
                return;
            _views.Add(view);
            CollectionChanged?.Invoke(this,
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, view, _views.Count - 1));
        }

        internal void Remove(object view)
        {
            var index = _views.IndexOf(view);
            if (index < 0)
                return;
            _views.RemoveAt(index);
            CollectionChanged?.Invoke(this,
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, view, index));
        }

        public IEnumerator<object> GetEnumerator()
        {
            return _views.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Region : IRegion
    {
        private readonly ViewsCollection _views = new ViewsCollection();
        private readonly ViewsCollection _activeViews = new ViewsCollection();

        public Region(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IViewsCollection Views => _views;

        public IViewsCollection ActiveViews => _activeViews;

        public void Add(object view)
        {
            // Adding a view that is already in the region is silently ignored here; Prism's
            // Region.Add throws InvalidOperationException for a view the region already contains.
            _views.Add(view ?? throw new ArgumentNullException(nameof(view)));
        }

        public void Activate(object view)
        {
            if (!_views.Contains(view))
                throw new ArgumentException("The view is not in the region.", nameof(view));
            _activeViews.Add(view);
        }

        public void Deactivate(object view)
        {
            _activeViews.Remove(view);
        }
    }

    public class RegionManager : IRegionManager, IRegionCollection
    {
        private readonly IUnityContainer _container;
        private readonly Dictionary<string, Region> _regions = new Dictionary<string, Region>();
        private readonly Dictionary<string, List<Type>> _registeredViews = new Dictionary<string, List<Type>>();

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, HandleRegionNameChanged));

        private static readonly List<ContentControl> RegionHosts = new List<ContentControl>();
        private static RegionManager _hostingManager;

        public RegionManager(IUnityContainer container)
        {
            _container = container;
            _hostingManager = this;
            RegionHosts.ForEach(Host);
        }

        public static void SetRegionName(DependencyObject element, string value)
        {
            element.SetValue(RegionNameProperty, value);
        }

        public static string GetRegionName(DependencyObject element)
        {
            return (string)element.GetValue(RegionNameProperty);
        }

        private static void HandleRegionNameChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // Only a ContentControl becomes a region host in this stub; Prism also adapts
            // ItemsControl and Selector elements through its region adapters, and here those
            // elements get no region.
            if (element is ContentControl host)
            {
                RegionHosts.Add(host);
                _hostingManager?.Host(host);
            }
        }

        private void Host(ContentControl host)
        {
            var region = GetRegion(GetRegionName(host));
            region.ActiveViews.CollectionChanged += (s, e) => host.Content = region.ActiveViews.FirstOrDefault();
            host.Content = region.ActiveViews.FirstOrDefault();
        }

        public IRegionCollection Regions => this;

        /// <summary>
        /// A region name never seen before creates an empty region here; Prism's region collection
        /// throws KeyNotFoundException for a name the region manager does not contain.
        /// </summary>
        IRegion IRegionCollection.this[string regionName] => GetRegion(regionName);

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            if (!_registeredViews.TryGetValue(regionName, out var viewTypes))
                _registeredViews[regionName] = viewTypes = new List<Type>();
            viewTypes.Add(viewType);

            if (_regions.TryGetValue(regionName, out var region))
                AddAndActivate(region, _container.Resolve(viewType));

            return this;
        }

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback,
            NavigationParameters navigationParameters)
        {
            var context = new NavigationContext(new Uri(source, UriKind.RelativeOrAbsolute), navigationParameters);
            try
            {
                var region = GetRegion(regionName);
                var targetType = _container.Registrations
                    .FirstOrDefault(r => r.RegisteredType == typeof(object) && r.Name == source)?.MappedToType
                    ?? throw new InvalidOperationException($"No view is registered for navigation as '{source}'.");

                var view = region.Views.FirstOrDefault(v =>
                    v.GetType() == targetType && (NavigationAware(v)?.IsNavigationTarget(context) ?? true));

                if (view == null)
                {
                    view = _container.Resolve<object>(source);
                    region.Add(view);
                }

                foreach (var active in region.ActiveViews.Where(v => v != view).ToList())
                {
                    NavigationAware(active)?.OnNavigatedFrom(context);
                    region.Deactivate(active);
                }

                region.Activate(view);
                NavigationAware(view)?.OnNavigatedTo(context);
                navigationCallback?.Invoke(new NavigationResult(context, true));
            }
            catch (Exception e)
            {
                navigationCallback?.Invoke(new NavigationResult(context, e));
            }
        }

        private Region GetRegion(string regionName)
        {
            if (_regions.TryGetValue(regionName, out var region))
                return region;

            region = new Region(regionName);
            _regions[regionName] = region;

            if (_registeredViews.TryGetValue(regionName, out var viewTypes))
            {
                foreach (var viewType in viewTypes)
                    AddAndActivate(region, _container.Resolve(viewType));
            }

            return region;
        }

        private static void AddAndActivate(Region region, object view)
        {
            // Every registered view is activated, and the host shows the first active one; in
            // Prism a ContentControl region keeps at most one active view, deactivating the
            // previous one when another is activated.
            region.Add(view);
            region.Activate(view);
        }

        private static INavigationAware NavigationAware(object view)
        {
            return view as INavigationAware ?? DataContextOf(view) as INavigationAware;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object DataContextOf(object view)
        {
            return (view as FrameworkElement)?.DataContext;
        }
    }
}
