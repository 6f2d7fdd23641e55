// Stand-in for Silverlight's elements and controls on Windows Phone 7.1 (System.Windows,
// System.Windows.Controls): the tree, inherited DataContext, bindings, and the controls that the
// app's XAML uses, with the properties and events that it sets, binds or handles. Nothing is
// drawn; the host prints the tree as text.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Media;

namespace System.Windows
{
    public class UIElement : DependencyObject
    {
    }

    public class FrameworkElement : UIElement
    {
        internal readonly List<FrameworkElement> LogicalChildren = new List<FrameworkElement>();
        internal readonly List<Binding> Bindings = new List<Binding>();
        internal Dictionary<string, object> Names;
        private object _dataContext;
        private bool _hasDataContext;

        public string Name { get; set; }

        public FrameworkElement Parent { get; private set; }

        /// <summary>Inherited from the parent unless set here.</summary>
        public object DataContext
        {
            get { return _hasDataContext ? _dataContext : Parent?.DataContext; }
            set
            {
                if (_hasDataContext && ReferenceEquals(_dataContext, value))
                    return;
                _dataContext = value;
                _hasDataContext = true;
                UpdateBindings();
            }
        }

        public object FindName(string name)
        {
            object found = null;
            for (var e = this; e != null && found == null; e = e.Parent)
                if (e.Names != null)
                    e.Names.TryGetValue(name, out found);
            return found;
        }

        internal void AddChild(object child)
        {
            var element = child as FrameworkElement;
            if (element == null)
                return;
            element.Parent = this;
            LogicalChildren.Add(element);
            element.UpdateBindings();
        }

        internal void RemoveChild(object child)
        {
            var element = child as FrameworkElement;
            if (element != null && LogicalChildren.Remove(element))
                element.Parent = null;
        }

        /// <summary>Re-reads this element's bindings and those below it.</summary>
        internal void UpdateBindings()
        {
            foreach (var binding in Bindings.ToArray())
                binding.Update();
            foreach (var child in LogicalChildren.ToArray())
                child.UpdateBindings();
        }
    }
}

namespace System.Windows.Controls
{
    public class Panel : FrameworkElement
    {
        /// <summary>
        /// A plain list here, unlike Silverlight, where adding to Children puts the element in the
        /// tree: these children get no Parent, no inherited DataContext and no binding updates.
        /// </summary>
        public IList Children { get; } = new List<UIElement>();
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class ContentControl : FrameworkElement
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                RemoveChild(_content);
                _content = value;
                AddChild(value);
            }
        }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class TextBox : FrameworkElement
    {
        /// <summary>
        /// Setting Text here raises no TextChanged, unlike Silverlight's TextBox.
        /// </summary>
        public string Text { get; set; } = string.Empty;
    }

    public class TextBlock : FrameworkElement
    {
        /// <summary>
        /// Starts as null here, where Silverlight's TextBlock starts with an empty string.
        /// </summary>
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>Items holds the elements shown: those of the XAML, or one per ItemsSource item.</summary>
    public class ItemsControl : FrameworkElement
    {
        private IEnumerable _itemsSource;

        public IList Items { get; } = new List<object>();

        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                var old = _itemsSource as INotifyCollectionChanged;
                if (old != null)
                    old.CollectionChanged -= ItemsSourceChanged;
                _itemsSource = value;
                var observed = value as INotifyCollectionChanged;
                if (observed != null)
                    observed.CollectionChanged += ItemsSourceChanged;
                ItemsSourceChanged(null, null);
            }
        }

        private void ItemsSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Filling Items here replaces what the XAML put there, where Silverlight throws if
            // Items is not empty when ItemsSource is set.
            foreach (var item in Items)
                RemoveChild(item);
            Items.Clear();
            foreach (var item in _itemsSource ?? new object[0])
            {
                var element = ItemTemplate != null
                    ? (FrameworkElement)ItemTemplate.LoadContent()
                    : new TextBlock { Text = Convert.ToString(item) };
                element.DataContext = item;
                Items.Add(element);
                AddChild(element);
            }
        }
    }

    public class ListBox : ItemsControl
    {
    }
}
