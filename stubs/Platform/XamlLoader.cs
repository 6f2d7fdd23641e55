// Stand-in for Silverlight's XAML loading at run time: elements by xmlns (the presentation
// namespace and clr-namespace:), x:Name, attributes to properties, event attributes to the
// code-behind's methods, attached properties, property elements, content, x:Key resources,
// {StaticResource} and one-way {Binding Path[, Source=...]}. What only a renderer uses is ignored.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Windows
{
    internal class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces = { "System.Windows", "System.Windows.Controls" };
        private static readonly string[] ContentProperties = { "Content", "Children", "Items", "Buttons" };
        private static readonly Dictionary<string, Type> KnownTypes = new Dictionary<string, Type>();
        private readonly object _component;
        private readonly Dictionary<string, object> _names = new Dictionary<string, object>();

        private XamlLoader(object component)
        {
            _component = component;
        }

        internal static void LoadComponent(object component, Uri resourceLocator)
        {
            var resource = Application.GetResourceStream(resourceLocator);
            if (resource == null)
                throw new InvalidOperationException("No XAML at " + resourceLocator);
            var loader = new XamlLoader(component);
            loader.Fill(component, XDocument.Load(resource.Stream).Root);
            var element = component as FrameworkElement;
            if (element != null)
            {
                element.Names = loader._names;
                element.UpdateBindings();
            }
        }

        /// <summary>Looks in the app, the assemblies that it references and those loaded.</summary>
        internal static Type FindType(string fullName)
        {
            lock (KnownTypes)
            {
                Type type;
                if (KnownTypes.TryGetValue(fullName, out type))
                    return type;
                var app = Application.Current.GetType().Assembly;
                foreach (var assembly in app.GetReferencedAssemblies().Select(Assembly.Load).Concat(AppDomain.CurrentDomain.GetAssemblies()))
                    if ((type = assembly.GetType(fullName)) != null)
                        return KnownTypes[fullName] = type;
                throw new TypeLoadException("No type " + fullName);
            }
        }

        private static Type Resolve(XName name)
        {
            var ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
                return FindType(ns.Substring("clr-namespace:".Length).Split(';')[0] + "." + name.LocalName);
            // Presentation elements are sought only in this assembly's System.Windows and
            // System.Windows.Controls namespaces, and a missing one throws TypeLoadException,
            // where Silverlight raises XamlParseException.
            var type = PresentationNamespaces.Select(n => typeof(XamlLoader).Assembly.GetType(n + "." + name.LocalName)).FirstOrDefault(t => t != null);
            if (type == null)
                throw new TypeLoadException("No element " + name);
            return type;
        }

        private object Create(XElement xml)
        {
            var type = Resolve(xml.Name);
            if (type == typeof(DataTemplate))
            {
                var content = xml.Elements().Single();
                return new DataTemplate { Create = () => Create(content) };
            }
            var created = Activator.CreateInstance(type);
            Fill(created, xml);
            return created;
        }

        private void Fill(object target, XElement xml)
        {
            foreach (var attribute in xml.Attributes().Where(a => !a.IsNamespaceDeclaration))
                SetAttribute(target, xml, attribute);
            foreach (var child in xml.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot > 0)
                    SetPropertyElement(target, child.Name.LocalName.Substring(dot + 1), child);
                else
                    AddContent(target, Create(child));
            }
        }

        private void SetPropertyElement(object target, string name, XElement xml)
        {
            var property = target.GetType().GetProperty(name);
            // An unknown property element is skipped silently here, whereas Silverlight rejects it
            // with a XamlParseException.
            if (property == null)
                return;
            var values = xml.Elements().Select(v => new KeyValuePair<string, object>((string)v.Attribute(X + "Key"), Create(v))).ToList();
            var current = property.GetValue(target);
            if (current is ResourceDictionary)
                foreach (var value in values)
                    ((ResourceDictionary)current)[value.Key] = value.Value;
            else if (current is IList && !property.CanWrite)
                foreach (var value in values)
                    ((IList)current).Add(value.Value);
            else
                property.SetValue(target, values.Single().Value);
        }

        private static void AddContent(object target, object child)
        {
            foreach (var name in ContentProperties)
            {
                var property = target.GetType().GetProperty(name);
                if (property == null)
                    continue;
                var list = property.GetValue(target) as IList;
                if (list == null || property.CanWrite)
                {
                    property.SetValue(target, child);
                    return;
                }
                list.Add(child);
                var element = target as FrameworkElement;
                if (element != null)
                    element.AddChild(child);
                return;
            }
            throw new InvalidOperationException(target.GetType().Name + " takes no content");
        }

        private void SetAttribute(object target, XElement xml, XAttribute attribute)
        {
            var name = attribute.Name.LocalName;
            if (name == "Name")
            {
                _names[attribute.Value] = target;
                var element = target as FrameworkElement;
                if (element != null)
                    element.Name = attribute.Value;
                return;
            }
            if (attribute.Name.Namespace == X)
                return;
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                var ns = attribute.Name.Namespace == XNamespace.None ? xml.Name.Namespace : attribute.Name.Namespace;
                var field = Resolve(ns + name.Substring(0, dot)).GetField(name.Substring(dot + 1) + "Property");
                if (field == null)
                    return;
                var dp = (DependencyProperty)field.GetValue(null);
                SetValue(target, attribute.Value, dp.PropertyType, v => ((DependencyObject)target).SetValue(dp, v), false);
                return;
            }
            var handled = target.GetType().GetEvent(name);
            if (handled != null)
            {
                var method = _component.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                handled.AddEventHandler(target, Delegate.CreateDelegate(handled.EventHandlerType, _component, method));
                return;
            }
            var property = target.GetType().GetProperty(name);
            // An attribute that names no writable property, or whose text can't be converted, is
            // skipped silently here, where Silverlight throws a XamlParseException.
            if (property != null && property.CanWrite)
                SetValue(target, attribute.Value, property.PropertyType, v => property.SetValue(target, v), name == "DataContext");
        }

        private static void SetValue(object target, string text, Type type, Action<object> set, bool forDataContext)
        {
            object value;
            if (!text.StartsWith("{", StringComparison.Ordinal))
            {
                if (TryConvert(text, type, out value))
                    set(value);
                return;
            }
            var inner = text.Substring(1, text.Length - 2).Trim();
            int space = inner.IndexOf(' ');
            var kind = space < 0 ? inner : inner.Substring(0, space);
            var arguments = space < 0 ? "" : inner.Substring(space + 1);
            if (kind == "StaticResource")
            {
                set(StaticResource(arguments));
                return;
            }
            // Any other markup extension, {x:Null} and {TemplateBinding} included, leaves the
            // property untouched here, while Silverlight applies them.
            if (kind != "Binding")
                return;
            var binding = new Binding((FrameworkElement)target, type, set, forDataContext);
            foreach (var argument in arguments.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0))
            {
                int equals = argument.IndexOf('=');
                var key = equals < 0 ? "Path" : argument.Substring(0, equals).Trim();
                var argumentValue = equals < 0 ? argument : argument.Substring(equals + 1).Trim();
                // Only Path and Source are read, so Mode, Converter, ElementName and the rest are
                // ignored and every binding is one-way, unlike Silverlight's Binding, which
                // honours them.
                if (key == "Path")
                    binding.Path = argumentValue.Split('.');
                else if (key == "Source")
                    binding.Source = StaticResource(argumentValue.Trim('{', '}').Substring("StaticResource".Length).Trim());
            }
            ((FrameworkElement)target).Bindings.Add(binding);
        }

        private static object StaticResource(string key)
        {
            object value;
            // A missing key gives null here instead of the XamlParseException Silverlight raises,
            // and only the application's resources are searched, not those of the element and its
            // ancestors.
            Application.Current.Resources.TryGetValue(key.Trim(), out value);
            return value;
        }

        internal static bool TryConvert(string text, Type type, out object value)
        {
            value = text;
            if (type == typeof(string) || type == typeof(object))
                return true;
            // Besides strings, only Uri, enums and primitives are converted; brushes, colors,
            // thicknesses and other types that Silverlight builds through type converters come
            // back unconverted.
            if (type == typeof(Uri))
                value = new Uri(text, UriKind.RelativeOrAbsolute);
            else if (type.IsEnum)
                return Enum.TryParse(type, text, out value);
            else if (type.IsPrimitive)
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            else
                return false;
            return true;
        }
    }

    /// <summary>One way: the target follows the path from its source or DataContext.</summary>
    internal class Binding
    {
        private readonly FrameworkElement _target;
        private readonly Type _type;
        private readonly Action<object> _set;
        private readonly bool _forDataContext;
        private readonly List<INotifyPropertyChanged> _observed = new List<INotifyPropertyChanged>();

        internal Binding(FrameworkElement target, Type type, Action<object> set, bool forDataContext)
        {
            _target = target;
            _type = type;
            _set = set;
            _forDataContext = forDataContext;
        }

        internal string[] Path = new string[0];
        internal object Source;

        internal void Update()
        {
            foreach (var observed in _observed)
                observed.PropertyChanged -= SourceChanged;
            _observed.Clear();
            // A DataContext binding reads from the parent's, the others from their own element's.
            var value = Source ?? (_forDataContext ? _target.Parent?.DataContext : _target.DataContext);
            foreach (var step in Path)
            {
                if (value == null)
                    break;
                var notifying = value as INotifyPropertyChanged;
                if (notifying != null)
                {
                    notifying.PropertyChanged += SourceChanged;
                    _observed.Add(notifying);
                }
                var property = value.GetType().GetProperty(step);
                value = property == null ? null : property.GetValue(value);
            }
            if (value != null && !_type.IsInstanceOfType(value) && !XamlLoader.TryConvert(value.ToString(), _type, out value))
                value = null;
            _set(value);
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            Update();
        }
    }
}
