// Stand-in for the Windows Phone platform: the runtime XAML loader behind Application.LoadComponent.
//
// LoadComponent(component, "/<Assembly>;component/<path>") reads the .xaml embedded in the
// component's assembly under the manifest resource name "<path>" and applies it onto the existing
// instance: attributes (plain conversions, {StaticResource}, {Binding Path}), attached properties
// (Grid.Row, SystemTray.IsVisible, ... through SetValue), property elements, content, x:Name
// (namescope used by FindName) and event attributes wired to the component's methods. x:Class is
// ignored. An inline ControlTemplate is built once for its control (Control.TemplateRoot);
// DataTemplates are kept but never expanded. Unknown attribute values and unknown resource keys
// are skipped; an unknown element type or a missing event handler method throws XamlParseException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Markup
{
    /// <summary>
    /// Carries only a message and an inner exception in this stub, unlike the Windows Phone
    /// XamlParseException, which also reports the LineNumber and LinePosition of the failing
    /// markup.
    /// </summary>
    public class XamlParseException : Exception
    {
        public XamlParseException(string message)
            : base(message)
        {
        }

        public XamlParseException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace System.Windows.Xaml
{
    internal sealed class XamlContext
    {
        public object Component;
        public Dictionary<string, object> Names = new Dictionary<string, object>();
        public List<object> Stack = new List<object>();
    }

    // A one-way {Binding Path} from the inherited DataContext, following INotifyPropertyChanged.
    internal sealed class XamlBinding
    {
        private readonly FrameworkElement target;
        private readonly PropertyInfo property;
        private readonly string path;
        private INotifyPropertyChanged source;

        public XamlBinding(FrameworkElement target, PropertyInfo property, string path)
        {
            this.target = target;
            this.property = property;
            this.path = string.IsNullOrEmpty(path) || path == "." ? null : path;
        }

        public void Attach()
        {
            if (this.property == null)
            {
                return;
            }
            if (this.target.bindings == null)
            {
                this.target.bindings = new List<XamlBinding>();
            }
            this.target.bindings.Add(this);
            this.Apply();
        }

        public void Apply()
        {
            object src = this.target.DataContext;
            INotifyPropertyChanged npc = src as INotifyPropertyChanged;
            if (!object.ReferenceEquals(npc, this.source))
            {
                if (this.source != null)
                {
                    this.source.PropertyChanged -= this.SourceChanged;
                }
                this.source = npc;
                if (npc != null)
                {
                    npc.PropertyChanged += this.SourceChanged;
                }
            }
            object value = src;
            if (this.path != null)
            {
                foreach (string part in this.path.Split('.'))
                {
                    if (value == null)
                    {
                        break;
                    }
                    PropertyInfo pi = XamlLoader.FindProperty(value.GetType(), part);
                    value = pi != null && pi.CanRead ? pi.GetValue(value, null) : null;
                }
            }
            if (value == null && this.property.PropertyType.IsValueType && Nullable.GetUnderlyingType(this.property.PropertyType) == null)
            {
                return;
            }
            object converted = XamlLoader.ConvertValue(value, this.property.PropertyType);
            if (converted == XamlLoader.Fail)
            {
                return;
            }
            try
            {
                this.property.SetValue(this.target, converted, null);
            }
            catch (ArgumentException)
            {
            }
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to the first segment of the path re-applies the binding in this stub;
            // for "A.B" a change of B on the object held in A is not seen, unlike Windows Phone
            // bindings, which listen at each step of the path.
            if (string.IsNullOrEmpty(e.PropertyName) || this.path == null || this.path.Split('.')[0] == e.PropertyName)
            {
                this.Apply();
            }
        }
    }

    public static class XamlLoader
    {
        public const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        public const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        internal static readonly object Fail = new object();

        private static readonly string[] DefaultNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media",
            "System.Windows.Media.Imaging", "System.Windows.Media.Animation", "System.Windows.Documents",
            "System.Windows.Shapes", "System.Windows.Navigation", "System.Windows.Input"
        };

        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        private static readonly Dictionary<string, PropertyInfo> propCache = new Dictionary<string, PropertyInfo>();
        private static ResourceDictionary theme;

        #region public entry points

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = ResourcePath(resourceLocator);
            Stream s = OpenResource(component.GetType().Assembly, path);
            if (s == null)
            {
                throw new XamlParseException("XAML resource not found: " + path);
            }
            XDocument doc;
            using (s)
            {
                doc = XDocument.Load(s);
            }
            Load(component, doc.Root, path);
        }

        // The x:Class of the XAML embedded as "<path>" (app assembly first, then any loaded one); null when absent.
        public static string ReadClassName(Assembly appAssembly, string path)
        {
            Stream s = OpenResource(appAssembly, path);
            if (s == null)
            {
                return null;
            }
            using (s)
            {
                XDocument doc = XDocument.Load(s);
                XAttribute a = doc.Root.Attribute(XName.Get("Class", XamlNamespace));
                return a != null ? a.Value : null;
            }
        }

        public static Type FindType(string fullName)
        {
            lock (typeCache)
            {
                Type t;
                if (typeCache.TryGetValue(fullName, out t))
                {
                    return t;
                }
                t = typeof(XamlLoader).Assembly.GetType(fullName);
                if (t == null && Application.Current != null)
                {
                    t = Application.Current.GetType().Assembly.GetType(fullName);
                }
                if (t == null)
                {
                    t = typeof(object).Assembly.GetType(fullName);
                }
                if (t == null)
                {
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (a.IsDynamic)
                        {
                            continue;
                        }
                        t = a.GetType(fullName);
                        if (t != null)
                        {
                            break;
                        }
                    }
                }
                if (t != null)
                {
                    typeCache[fullName] = t;
                }
                return t;
            }
        }

        #endregion

        #region loading

        private static string ResourcePath(Uri uri)
        {
            string s = uri.OriginalString;
            int i = s.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                s = s.Substring(i + ";component/".Length);
            }
            return s.TrimStart('/');
        }

        private static Stream OpenResource(Assembly first, string path)
        {
            if (first != null)
            {
                Stream s = first.GetManifestResourceStream(path);
                if (s != null)
                {
                    return s;
                }
            }
            if (Application.Current != null)
            {
                Stream s = Application.Current.GetType().Assembly.GetManifestResourceStream(path);
                if (s != null)
                {
                    return s;
                }
            }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic || a == first)
                {
                    continue;
                }
                Stream s = a.GetManifestResourceStream(path);
                if (s != null)
                {
                    return s;
                }
            }
            return null;
        }

        private static void Load(object component, XElement root, string where)
        {
            XamlContext ctx = new XamlContext();
            ctx.Component = component;
            FrameworkElement fe = component as FrameworkElement;
            if (fe != null)
            {
                if (fe.nameScope == null)
                {
                    fe.nameScope = ctx.Names;
                }
                else
                {
                    ctx.Names = fe.nameScope;
                }
            }
            try
            {
                ctx.Stack.Add(component);
                ApplyAttributes(component, root, ctx);
                ProcessChildren(component, root, ctx);
            }
            catch (XamlParseException ex)
            {
                throw new XamlParseException(where + ": " + ex.Message, ex.InnerException);
            }
        }

        private static Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            string local = name.LocalName;
            if (ns == PresentationNamespace || ns == string.Empty)
            {
                foreach (string clr in DefaultNamespaces)
                {
                    Type t = FindType(clr + "." + local);
                    if (t != null)
                    {
                        return t;
                    }
                }
                return null;
            }
            if (ns == XamlNamespace)
            {
                switch (local)
                {
                    case "String":
                        return typeof(string);
                    case "Double":
                        return typeof(double);
                    case "Int32":
                        return typeof(int);
                    case "Boolean":
                        return typeof(bool);
                }
                return null;
            }
            if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                string clr = ns.Substring("clr-namespace:".Length);
                int semi = clr.IndexOf(';');
                if (semi >= 0)
                {
                    clr = clr.Substring(0, semi);
                }
                return FindType(clr + "." + local);
            }
            return null;
        }

        // Attributes from design-time namespaces (d:, mc:) are ignored.
        private static bool IsIgnoredNamespace(string ns)
        {
            return ns.Length > 0 && ns != XamlNamespace && ns != PresentationNamespace && !ns.StartsWith("clr-namespace:", StringComparison.Ordinal);
        }

        private static object CreateObject(XElement el, XamlContext ctx)
        {
            Type t = ResolveType(el.Name);
            if (t == null)
            {
                throw new XamlParseException("Unknown element type " + el.Name);
            }
            if (t == typeof(ControlTemplate))
            {
                ControlTemplate ct = new ControlTemplate();
                ApplyAttributes(ct, el, ctx);
                ct.Xaml = el.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains("."));
                ct.Context = ctx;
                return ct;
            }
            if (typeof(FrameworkTemplate).IsAssignableFrom(t))
            {
                FrameworkTemplate ft = (FrameworkTemplate)Activator.CreateInstance(t);
                ft.Xaml = el;
                ft.Context = ctx;
                return ft;
            }
            if (t == typeof(Style))
            {
                return CreateStyle(el, ctx);
            }
            if (t.IsValueType || t == typeof(string))
            {
                object v = ConvertString(el.Value.Trim(), t, el);
                if (v == Fail)
                {
                    throw new XamlParseException("Cannot convert '" + el.Value + "' to " + t.Name);
                }
                return v;
            }
            object obj;
            try
            {
                obj = Activator.CreateInstance(t, true);
            }
            catch (TargetInvocationException ex)
            {
                throw new XamlParseException("Creating " + t.FullName + " failed: " + ex.InnerException.Message, ex.InnerException);
            }
            ctx.Stack.Add(obj);
            try
            {
                ApplyAttributes(obj, el, ctx);
                ProcessChildren(obj, el, ctx);
            }
            finally
            {
                ctx.Stack.RemoveAt(ctx.Stack.Count - 1);
            }
            return obj;
        }

        private static Style CreateStyle(XElement el, XamlContext ctx)
        {
            Style style = new Style();
            ApplyAttributes(style, el, ctx);
            foreach (XElement child in el.Elements())
            {
                if (child.Name.LocalName == "Setter")
                {
                    AddSetter(style, child, ctx);
                }
                else if (child.Name.LocalName.EndsWith(".Setters", StringComparison.Ordinal))
                {
                    foreach (XElement s in child.Elements())
                    {
                        AddSetter(style, s, ctx);
                    }
                }
            }
            return style;
        }

        private static void AddSetter(Style style, XElement el, XamlContext ctx)
        {
            XAttribute pa = el.Attribute("Property");
            if (pa == null)
            {
                return;
            }
            string pname = pa.Value;
            int dot = pname.LastIndexOf('.');
            if (dot >= 0)
            {
                pname = pname.Substring(dot + 1);
            }
            DependencyProperty dp = DependencyProperty.FromName(style.TargetType, pname);
            if (dp == null)
            {
                return;
            }
            object value = null;
            XAttribute va = el.Attribute("Value");
            if (va != null)
            {
                value = ConvertAttributeValue(va.Value, dp.PropertyType, el, ctx);
            }
            else
            {
                XElement ve = el.Elements().FirstOrDefault(e => e.Name.LocalName == "Setter.Value");
                if (ve != null && ve.Elements().Any())
                {
                    value = CreateObject(ve.Elements().First(), ctx);
                }
            }
            if (value != Fail)
            {
                style.Setters.Add(new Setter(dp, value));
            }
        }

        private static void ApplyAttributes(object target, XElement el, XamlContext ctx)
        {
            foreach (XAttribute a in el.Attributes())
            {
                if (a.IsNamespaceDeclaration)
                {
                    continue;
                }
                string ns = a.Name.NamespaceName;
                string local = a.Name.LocalName;
                if (ns == XamlNamespace)
                {
                    if (local == "Name")
                    {
                        RegisterName(target, a.Value, ctx);
                    }
                    continue;
                }
                if (IsIgnoredNamespace(ns))
                {
                    continue;
                }
                if (local == "Name" && ns.Length == 0)
                {
                    RegisterName(target, a.Value, ctx);
                    continue;
                }
                int dot = local.IndexOf('.');
                if (dot > 0)
                {
                    Type owner = ResolveType(XName.Get(local.Substring(0, dot), ns.Length == 0 ? PresentationNamespace : ns));
                    string prop = local.Substring(dot + 1);
                    if (owner != null && owner.IsInstanceOfType(target) && FindProperty(target.GetType(), prop) != null)
                    {
                        SetMember(target, prop, a.Value, el, ctx);
                    }
                    else if (owner != null)
                    {
                        SetAttached(target, owner, prop, a.Value, el, ctx);
                    }
                    continue;
                }
                SetMember(target, local, a.Value, el, ctx);
            }
        }

        private static void RegisterName(object target, string name, XamlContext ctx)
        {
            ctx.Names[name] = target;
            FrameworkElement fe = target as FrameworkElement;
            if (fe != null)
            {
                fe.Name = name;
            }
        }

        private static void SetMember(object target, string name, string value, XElement el, XamlContext ctx)
        {
            EventInfo ev = target.GetType().GetEvent(name, BindingFlags.Public | BindingFlags.Instance);
            if (ev != null)
            {
                WireEvent(target, ev, value, ctx);
                return;
            }
            PropertyInfo pi = FindProperty(target.GetType(), name);
            // An attribute naming no public property or event is skipped here, unlike the Windows
            // Phone parser, which throws XamlParseException for a property not found on the type.
            if (pi == null)
            {
                return;
            }
            string trimmed = value.Trim();
            if (trimmed.StartsWith("{Binding", StringComparison.Ordinal))
            {
                FrameworkElement fe = target as FrameworkElement;
                if (fe != null)
                {
                    // Every {Binding} becomes a one-way binding here, whatever its Mode, so a
                    // TwoWay binding never writes the control's value back to the source, as it
                    // does on Windows Phone.
                    new XamlBinding(fe, pi, BindingPath(trimmed)).Attach();
                }
                return;
            }
            if (!pi.CanWrite)
            {
                return;
            }
            object v = ConvertAttributeValue(value, pi.PropertyType, el, ctx);
            if (v == Fail)
            {
                return;
            }
            try
            {
                pi.SetValue(target, v, null);
            }
            catch (ArgumentException)
            {
            }
        }

        private static void SetAttached(object target, Type owner, string prop, string value, XElement el, XamlContext ctx)
        {
            MethodInfo setter = owner.GetMethod("Set" + prop, BindingFlags.Public | BindingFlags.Static);
            if (setter != null && setter.GetParameters().Length == 2 && setter.GetParameters()[0].ParameterType.IsInstanceOfType(target))
            {
                object v = ConvertAttributeValue(value, setter.GetParameters()[1].ParameterType, el, ctx);
                if (v != Fail)
                {
                    setter.Invoke(null, new object[] { target, v });
                }
                return;
            }
            FieldInfo fi = owner.GetField(prop + "Property", BindingFlags.Public | BindingFlags.Static);
            DependencyObject d = target as DependencyObject;
            if (fi != null && d != null)
            {
                DependencyProperty dp = (DependencyProperty)fi.GetValue(null);
                object v = ConvertAttributeValue(value, dp.PropertyType, el, ctx);
                if (v != Fail)
                {
                    d.SetValue(dp, v);
                }
            }
        }

        private static void WireEvent(object target, EventInfo ev, string methodName, XamlContext ctx)
        {
            object component = ctx.Component;
            for (Type t = component.GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != methodName)
                    {
                        continue;
                    }
                    Delegate d = Delegate.CreateDelegate(ev.EventHandlerType, component, mi, false);
                    if (d != null)
                    {
                        ev.AddEventHandler(target, d);
                        return;
                    }
                }
            }
            throw new XamlParseException("No method " + methodName + " on " + component.GetType().FullName + " fits event " + ev.Name + " of " + target.GetType().Name);
        }

        /// <summary>
        /// Keeps only the path, taken from "Path=" or from the first part without "=", and drops
        /// Mode, Converter, ConverterParameter, ElementName, Source and the rest, all of which
        /// Windows Phone bindings honor; "{Binding Name, Mode=TwoWay}" gives "Name" and no more.
        /// </summary>
        private static string BindingPath(string markup)
        {
            string inner = markup.Trim('{', '}', ' ').Substring("Binding".Length).Trim();
            foreach (string part in inner.Split(','))
            {
                string p = part.Trim();
                if (p.Length == 0)
                {
                    continue;
                }
                if (p.StartsWith("Path=", StringComparison.Ordinal))
                {
                    return p.Substring(5).Trim();
                }
                if (!p.Contains("="))
                {
                    return p;
                }
            }
            return null;
        }

        private static void ProcessChildren(object target, XElement el, XamlContext ctx)
        {
            foreach (XNode node in el.Nodes())
            {
                XText text = node as XText;
                if (text != null)
                {
                    if (text.Value.Trim().Length > 0)
                    {
                        AddText(target, text.Value.Trim());
                    }
                    continue;
                }
                XElement child = node as XElement;
                if (child == null || IsIgnoredNamespace(child.Name.NamespaceName) || child.Name.NamespaceName == XamlNamespace && child.Name.LocalName.Contains("."))
                {
                    continue;
                }
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot > 0)
                {
                    SetPropertyElement(target, child.Name.LocalName.Substring(dot + 1), child, ctx);
                    continue;
                }
                object obj = CreateObject(child, ctx);
                AddContent(target, obj, child);
            }
        }

        private static void SetPropertyElement(object target, string prop, XElement pel, XamlContext ctx)
        {
            PropertyInfo pi = FindProperty(target.GetType(), prop);
            List<XElement> kids = pel.Elements().ToList();
            if (pi == null)
            {
                Type owner = ResolveType(XName.Get(pel.Name.LocalName.Substring(0, pel.Name.LocalName.IndexOf('.')), pel.Name.NamespaceName));
                MethodInfo setter = owner != null ? owner.GetMethod("Set" + prop, BindingFlags.Public | BindingFlags.Static) : null;
                if (setter != null && kids.Count == 1)
                {
                    setter.Invoke(null, new object[] { target, CreateObject(kids[0], ctx) });
                }
                return;
            }
            object current = pi.CanRead ? pi.GetValue(target, null) : null;
            ResourceDictionary rd = current as ResourceDictionary;
            if (rd != null)
            {
                foreach (XElement k in kids)
                {
                    AddResource(rd, CreateObject(k, ctx), k);
                }
                return;
            }
            bool isCollection = current != null && !(current is string) && (current is IList || current.GetType().GetMethod("Add") != null) && !(current is DependencyObject && !(current is IEnumerable));
            if (isCollection && !(kids.Count == 1 && pi.CanWrite && pi.PropertyType.IsAssignableFrom(ResolveType(kids[0].Name) ?? typeof(void)) && !typeof(IEnumerable).IsAssignableFrom(pi.PropertyType)))
            {
                foreach (XElement k in kids)
                {
                    AddToCollection(current, CreateObject(k, ctx));
                }
                return;
            }
            object value;
            if (kids.Count > 0)
            {
                value = CreateObject(kids[0], ctx);
            }
            else
            {
                value = ConvertAttributeValue(pel.Value.Trim(), pi.PropertyType, pel, ctx);
            }
            if (value != Fail && pi.CanWrite)
            {
                pi.SetValue(target, ConvertValue(value, pi.PropertyType), null);
            }
        }

        private static void AddResource(ResourceDictionary rd, object obj, XElement el)
        {
            XAttribute key = el.Attribute(XName.Get("Key", XamlNamespace)) ?? el.Attribute(XName.Get("Name", XamlNamespace));
            if (key != null)
            {
                rd[key.Value] = obj;
                return;
            }
            ResourceDictionary merged = obj as ResourceDictionary;
            if (merged != null)
            {
                foreach (DictionaryEntry de in merged)
                {
                    rd[de.Key] = de.Value;
                }
                return;
            }
            Style s = obj as Style;
            if (s != null && s.TargetType != null)
            {
                rd[s.TargetType] = s;
            }
        }

        private static void AddToCollection(object collection, object item)
        {
            IList list = collection as IList;
            if (list != null)
            {
                list.Add(item);
                return;
            }
            MethodInfo add = collection.GetType().GetMethod("Add");
            add.Invoke(collection, new object[] { item });
        }

        private static void AddContent(object target, object obj, XElement el)
        {
            if (target is ResourceDictionary)
            {
                AddResource((ResourceDictionary)target, obj, el);
            }
            else if (target is Panel)
            {
                ((Panel)target).Children.Add((UIElement)obj);
            }
            else if (target is ItemsControl)
            {
                ((ItemsControl)target).Items.Add(obj);
            }
            else if (target is ContentControl)
            {
                ((ContentControl)target).Content = obj;
            }
            else if (target is UserControl)
            {
                ((UserControl)target).Content = (UIElement)obj;
            }
            else if (target is Border)
            {
                ((Border)target).Child = (UIElement)obj;
            }
            else if (target is TextBlock)
            {
                ((TextBlock)target).Inlines.Add((Inline)obj);
            }
            else if (target is ApplicationBar)
            {
                if (obj is ApplicationBarIconButton)
                {
                    ((ApplicationBar)target).Buttons.Add(obj);
                }
                else
                {
                    ((ApplicationBar)target).MenuItems.Add(obj);
                }
            }
            else if (target is InputScope)
            {
                ((InputScope)target).Names.Add(obj);
            }
            else if (target is Storyboard)
            {
                ((Storyboard)target).Children.Add((Timeline)obj);
            }
            else if (target is DoubleAnimationUsingKeyFrames)
            {
                ((DoubleAnimationUsingKeyFrames)target).KeyFrames.Add((DoubleKeyFrame)obj);
            }
            else if (target is Nokia.Maps.Map && obj is Nokia.Maps.MapLayer)
            {
                ((Nokia.Maps.Map)target).Layers.Add((Nokia.Maps.MapLayer)obj);
            }
            else if (target is IList)
            {
                ((IList)target).Add(obj);
            }
            else
            {
                throw new XamlParseException(target.GetType().Name + " cannot hold content " + el.Name.LocalName);
            }
        }

        private static void AddText(object target, string text)
        {
            if (target is TextBlock)
            {
                ((TextBlock)target).Text = text;
            }
            else if (target is TextBox)
            {
                ((TextBox)target).Text = text;
            }
            else if (target is Run)
            {
                ((Run)target).Text = text;
            }
            else if (target is ContentControl)
            {
                ((ContentControl)target).Content = text;
            }
        }

        internal static FrameworkElement BuildTemplate(ControlTemplate template, Control owner)
        {
            XamlContext ctx = new XamlContext();
            ctx.Component = template.Context != null ? template.Context.Component : owner;
            ctx.Stack.Add(owner);
            return CreateObject(template.Xaml, ctx) as FrameworkElement;
        }

        #endregion

        #region values

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            string key = type.FullName + "|" + name;
            lock (propCache)
            {
                PropertyInfo found;
                if (propCache.TryGetValue(key, out found))
                {
                    return found;
                }
                for (Type t = type; t != null && found == null; t = t.BaseType)
                {
                    found = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (found != null && found.GetIndexParameters().Length > 0)
                    {
                        found = null;
                    }
                }
                propCache[key] = found;
                return found;
            }
        }

        private static object ConvertAttributeValue(string value, Type type, XElement scope, XamlContext ctx)
        {
            string v = value.Trim();
            if (v.StartsWith("{}", StringComparison.Ordinal))
            {
                return ConvertString(v.Substring(2), type, scope);
            }
            if (v.StartsWith("{", StringComparison.Ordinal) && v.EndsWith("}", StringComparison.Ordinal))
            {
                string inner = v.Substring(1, v.Length - 2).Trim();
                if (inner.StartsWith("StaticResource ", StringComparison.Ordinal))
                {
                    object r = FindResource(inner.Substring("StaticResource ".Length).Trim(), ctx);
                    return r == Fail ? Fail : ConvertValue(r, type);
                }
                if (inner == "x:Null")
                {
                    return type.IsValueType ? Fail : null;
                }
                // Any other markup extension, such as {TemplateBinding} or {RelativeSource},
                // yields Fail, so its attribute is dropped in this stub, while Windows Phone
                // applies {TemplateBinding} inside control templates.
                return Fail;
            }
            return ConvertString(value, type, scope);
        }

        private static object FindResource(string key, XamlContext ctx)
        {
            object v;
            for (int i = ctx.Stack.Count - 1; i >= 0; i--)
            {
                object o = ctx.Stack[i];
                FrameworkElement fe = o as FrameworkElement;
                if (fe != null && fe.HasResources && fe.Resources.TryGet(key, out v))
                {
                    return v;
                }
                ResourceDictionary rd = o as ResourceDictionary;
                if (rd != null && rd.TryGet(key, out v))
                {
                    return v;
                }
                Application app = o as Application;
                if (app != null && app.Resources.TryGet(key, out v))
                {
                    return v;
                }
            }
            FrameworkElement comp = ctx.Component as FrameworkElement;
            if (comp != null && comp.HasResources && comp.Resources.TryGet(key, out v))
            {
                return v;
            }
            if (Application.Current != null && Application.Current.Resources.TryGet(key, out v))
            {
                return v;
            }
            if (Theme.TryGet(key, out v))
            {
                return v;
            }
            // A missing StaticResource key gives Fail, and the attribute or setter is then left
            // unset in this stub, unlike Windows Phone, which throws XamlParseException when it
            // cannot find the resource.
            return Fail;
        }

        // The phone theme resources the XAML names.
        public static ResourceDictionary Theme
        {
            get
            {
                // Built once and fixed to the dark theme with a single accent colour, unlike
                // Windows Phone, where these resources follow the theme and accent the user has
                // chosen on the device.
                if (theme == null)
                {
                    ResourceDictionary d = new ResourceDictionary();
                    d["PhoneFontFamilyNormal"] = new FontFamily("Segoe WP");
                    d["PhoneFontFamilyLight"] = new FontFamily("Segoe WP Light");
                    d["PhoneFontFamilySemiLight"] = new FontFamily("Segoe WP SemiLight");
                    d["PhoneFontFamilySemiBold"] = new FontFamily("Segoe WP Semibold");
                    d["PhoneFontSizeSmall"] = 18.667;
                    d["PhoneFontSizeNormal"] = 20.0;
                    d["PhoneFontSizeMedium"] = 22.667;
                    d["PhoneFontSizeMediumLarge"] = 25.333;
                    d["PhoneFontSizeLarge"] = 32.0;
                    d["PhoneFontSizeExtraLarge"] = 42.667;
                    d["PhoneFontSizeExtraExtraLarge"] = 72.0;
                    d["PhoneForegroundColor"] = Colors.White;
                    d["PhoneBackgroundColor"] = Colors.Black;
                    d["PhoneAccentColor"] = Color.FromArgb(255, 27, 161, 226);
                    d["PhoneForegroundBrush"] = new SolidColorBrush(Colors.White);
                    d["PhoneBackgroundBrush"] = new SolidColorBrush(Colors.Black);
                    d["PhoneAccentBrush"] = new SolidColorBrush(Color.FromArgb(255, 27, 161, 226));
                    d["PhoneSubtleBrush"] = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255));
                    d["PhoneChromeBrush"] = new SolidColorBrush(Color.FromArgb(255, 31, 31, 31));
                    d["PhoneDisabledBrush"] = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255));
                    d["PhoneContrastBackgroundBrush"] = new SolidColorBrush(Colors.White);
                    d["PhoneContrastForegroundBrush"] = new SolidColorBrush(Colors.Black);
                    d["PhoneBorderBrush"] = new SolidColorBrush(Color.FromArgb(191, 255, 255, 255));
                    d["PhoneHorizontalMargin"] = new Thickness(12, 0, 12, 0);
                    d["PhoneMargin"] = new Thickness(12);
                    d["PhoneTouchTargetOverhang"] = new Thickness(12);
                    foreach (string name in new string[] { "PhoneTextNormalStyle", "PhoneTextTitle1Style", "PhoneTextTitle2Style", "PhoneTextTitle3Style", "PhoneTextLargeStyle", "PhoneTextExtraLargeStyle", "PhoneTextSmallStyle", "PhoneTextSubtleStyle", "PhoneTextAccentStyle", "PhoneTextContrastStyle", "PhoneTextGroupHeaderStyle", "PhoneTextBlockBase" })
                    {
                        // Each text style is an empty Style for TextBlock with no setters, unlike
                        // the phone's own PhoneText styles, which set font family, font size,
                        // foreground and margin; text styled with them keeps its defaults here.
                        d[name] = new Style(typeof(TextBlock));
                    }
                    theme = d;
                }
                return theme;
            }
        }

        // Converts a value for a property of the given type; Fail when it does not fit.
        internal static object ConvertValue(object value, Type type)
        {
            if (value == null)
            {
                return null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            Type u = Nullable.GetUnderlyingType(type);
            if (u != null)
            {
                return ConvertValue(value, u);
            }
            if (value is string)
            {
                return ConvertString((string)value, type, null);
            }
            if (type == typeof(string))
            {
                return value.ToString();
            }
            if (typeof(ImageSource).IsAssignableFrom(type) && value is Uri)
            {
                return new BitmapImage((Uri)value);
            }
            if (typeof(Brush).IsAssignableFrom(type) && value is Color)
            {
                return new SolidColorBrush((Color)value);
            }
            if (type.IsPrimitive && value is IConvertible)
            {
                try
                {
                    return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return Fail;
                }
            }
            return Fail;
        }

        private static double ParseDouble(string s)
        {
            s = s.Trim();
            if (s == "Auto" || s == "NaN")
            {
                return double.NaN;
            }
            if (s == "Infinity")
            {
                return double.PositiveInfinity;
            }
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static double[] ParseNumbers(string s)
        {
            return s.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseDouble).ToArray();
        }

        internal static object ConvertString(string s, Type type, XElement scope)
        {
            try
            {
                Type u = Nullable.GetUnderlyingType(type);
                if (u != null)
                {
                    type = u;
                }
                if (type == typeof(string) || type == typeof(object))
                {
                    return s;
                }
                if (type.IsEnum)
                {
                    return Enum.Parse(type, s.Trim(), true);
                }
                if (type == typeof(bool))
                {
                    return bool.Parse(s.Trim());
                }
                if (type == typeof(double))
                {
                    return ParseDouble(s);
                }
                if (type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(byte) || type == typeof(short) || type == typeof(decimal))
                {
                    return Convert.ChangeType(s.Trim(), type, CultureInfo.InvariantCulture);
                }
                if (type == typeof(Thickness))
                {
                    double[] n = ParseNumbers(s);
                    return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : n.Length == 4 ? new Thickness(n[0], n[1], n[2], n[3]) : Fail;
                }
                if (type == typeof(GridLength))
                {
                    string t = s.Trim();
                    if (t == "Auto")
                    {
                        return GridLength.Auto;
                    }
                    if (t.EndsWith("*", StringComparison.Ordinal))
                    {
                        return new GridLength(t.Length == 1 ? 1 : ParseDouble(t.Substring(0, t.Length - 1)), GridUnitType.Star);
                    }
                    return new GridLength(ParseDouble(t));
                }
                if (type == typeof(Point))
                {
                    double[] n = ParseNumbers(s);
                    return new Point(n[0], n[1]);
                }
                if (type == typeof(Color))
                {
                    Color? c = Color.Parse(s);
                    return c.HasValue ? (object)c.Value : Fail;
                }
                if (typeof(Brush).IsAssignableFrom(type))
                {
                    Color? c = Color.Parse(s);
                    return c.HasValue ? new SolidColorBrush(c.Value) : Fail;
                }
                if (type == typeof(Uri))
                {
                    return new Uri(s.Trim(), UriKind.RelativeOrAbsolute);
                }
                if (typeof(ImageSource).IsAssignableFrom(type))
                {
                    return new BitmapImage(new Uri(s.Trim(), UriKind.RelativeOrAbsolute));
                }
                if (type == typeof(FontFamily))
                {
                    return new FontFamily(s);
                }
                if (type == typeof(TimeSpan))
                {
                    return TimeSpan.Parse(s.Trim(), CultureInfo.InvariantCulture);
                }
                if (type == typeof(KeyTime))
                {
                    return KeyTime.FromTimeSpan(TimeSpan.Parse(s.Trim(), CultureInfo.InvariantCulture));
                }
                if (type == typeof(PropertyPath))
                {
                    return new PropertyPath(s.Trim());
                }
                if (type == typeof(InputScope))
                {
                    InputScope scopeValue = new InputScope();
                    scopeValue.Names.Add(new InputScopeName((InputScopeNameValue)Enum.Parse(typeof(InputScopeNameValue), s.Trim(), true)));
                    return scopeValue;
                }
                if (type == typeof(Type))
                {
                    string t = s.Trim();
                    if (t.StartsWith("{x:Type ", StringComparison.Ordinal))
                    {
                        t = t.Substring(8).TrimEnd('}').Trim();
                    }
                    int colon = t.IndexOf(':');
                    XNamespace ns = XNamespace.Get(PresentationNamespace);
                    if (colon > 0 && scope != null)
                    {
                        ns = scope.GetNamespaceOfPrefix(t.Substring(0, colon)) ?? ns;
                        t = t.Substring(colon + 1);
                    }
                    Type r = ResolveType(ns + t);
                    return r ?? Fail;
                }
            }
            catch (FormatException)
            {
                return Fail;
            }
            catch (ArgumentException)
            {
                return Fail;
            }
            catch (OverflowException)
            {
                return Fail;
            }
            catch (IndexOutOfRangeException)
            {
                return Fail;
            }
            return Fail;
        }

        #endregion
    }
}
