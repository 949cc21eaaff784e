// Stands in for the phone's XAML parser behind Application.LoadComponent: builds objects from the embedded XAML at run time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Markup
{
	public class XamlParseException : Exception
	{
		public XamlParseException(string message) : base(message) { }
		public XamlParseException(string message, Exception inner) : base(message, inner) { }
	}

	public static class XamlLoader
	{
		private const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
		private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
		private static readonly XName ClassAttr = XName.Get("Class", XamlNs);
		private static readonly XName KeyAttr = XName.Get("Key", XamlNs);
		private static readonly XName NameAttr = XName.Get("Name", XamlNs);

		// Where the default xmlns looks for a type, in order.
		private static readonly string[] PresentationNamespaces =
		{
			"System.Windows.Controls", "System.Windows", "System.Windows.Media", "System.Windows.Media.Animation",
			"System.Windows.Shapes", "System.Windows.Documents", "System.Windows.Controls.Primitives"
		};

		// Where a child element goes when it is not a property element, tried in order.
		private static readonly string[] ContentProperties = { "Children", "Items", "Buttons", "KeyFrames", "Setters", "Child", "Content" };

		private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

		// Reads the XAML resource into component, which its root element stands for. resourceName is
		// either "/Assembly;component/Path.xaml" or the resource's own name ("Path.xaml").
		public static void Load(object component, string resourceName)
		{
			var assembly = component.GetType().Assembly;
			var root = ReadResource(ref assembly, resourceName);
			var reader = new Reader(component, resourceName, new List<object>(), component as FrameworkElement);
			reader.Fill(component, root);
		}

		// ResourceDictionary.Source: a dictionary with code-behind (x:Class) is created and merged;
		// a plain one is read straight into the dictionary.
		internal static void LoadSource(ResourceDictionary dictionary, Uri uri)
		{
			if (uri == null)
				return;
			var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(XamlLoader).Assembly;
			var root = ReadResource(ref assembly, uri.OriginalString);
			var cls = (string)root.Attribute(ClassAttr);
			var type = cls == null ? null : FindType(cls);
			if (type != null && type != dictionary.GetType())
			{
				dictionary.MergedDictionaries.Add((ResourceDictionary)Activator.CreateInstance(type));
				return;
			}
			var reader = new Reader(dictionary, uri.OriginalString, new List<object>(), null);
			reader.Fill(dictionary, root);
		}

		internal static object LoadTemplate(FrameworkTemplate template)
		{
			var reader = new Reader(template.Component, "template", new List<object>(template.Scope), null) { IsTemplate = true };
			var content = template.Xml.Elements().FirstOrDefault();
			if (content == null)
				return null;
			return reader.Create(content);
		}

		private static XElement ReadResource(ref Assembly assembly, string resourceName)
		{
			var name = resourceName.Replace('\\', '/');
			var marker = name.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
			if (marker >= 0)
			{
				var assemblyName = name.Substring(0, marker).TrimStart('/');
				name = name.Substring(marker + ";component/".Length);
				var named = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
				if (named != null)
					assembly = named;
			}
			name = name.TrimStart('/');
			var actual = assembly.GetManifestResourceNames()
				.FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase));
			if (actual == null)
				throw new XamlParseException("XAML resource '" + resourceName + "' not found in " + assembly.GetName().Name);
			using (var stream = assembly.GetManifestResourceStream(actual))
				return XDocument.Load(stream, LoadOptions.SetLineInfo).Root;
		}

		// ---- types ----

		private static Type FindType(string fullName)
		{
			Type type;
			lock (types)
			{
				if (types.TryGetValue(fullName, out type))
					return type;
			}
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = assembly.GetType(fullName);
				if (type != null)
					break;
			}
			if (type != null)
				lock (types)
					types[fullName] = type;
			return type;
		}

		private static Type ResolveType(XNamespace ns, string name)
		{
			// The default and presentation xmlns are searched through a fixed list of CLR
			// namespaces, and the first match wins, where the real parser maps them through the
			// assemblies' XmlnsDefinition attributes. In a clr-namespace the ";assembly=" part is
			// dropped by the Split, and every loaded assembly is searched instead.
			var uri = ns.NamespaceName;
			if (uri == PresentationNs || uri == "")
			{
				foreach (var clrNs in PresentationNamespaces)
				{
					var t = FindType(clrNs + "." + name);
					if (t != null)
						return t;
				}
			}
			else if (uri.StartsWith("clr-namespace:", StringComparison.Ordinal))
			{
				var clrNs = uri.Substring("clr-namespace:".Length).Split(';')[0];
				var t = FindType(clrNs + "." + name);
				if (t != null)
					return t;
			}
			throw new XamlParseException("Unknown type '" + name + "' in xmlns '" + uri + "'");
		}

		// A type name as an attribute gives it, e.g. "TextBlock" or "editors:ValuedListEx".
		private static Type ResolveTypeName(string text, XElement context)
		{
			var parts = text.Trim().Split(':');
			var ns = parts.Length == 2 ? context.GetNamespaceOfPrefix(parts[0]) : context.GetDefaultNamespace();
			return ResolveType(ns ?? XNamespace.None, parts[parts.Length - 1]);
		}

		// ---- members ----

		private static PropertyInfo FindProperty(Type type, string name)
		{
			// The most derived declaration wins (some stand-in types hide a base property with 'new').
			for (var t = type; t != null; t = t.BaseType)
			{
				var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (p != null)
					return p;
			}
			return null;
		}

		// Sets a property given by name (styles' setters and the loader use it); a string is converted
		// to the property's type. With keepLocalValues a dependency property that has a value stays.
		internal static void SetMember(object target, string name, object value, bool keepLocalValues)
		{
			var prop = FindProperty(target.GetType(), name);
			var dp = DependencyProperty.Find(target.GetType(), name);
			var dobj = target as DependencyObject;
			if (keepLocalValues && dp != null && dobj != null && dobj.HasLocalValue(dp))
				return;
			if (prop != null && prop.CanWrite)
			{
				prop.SetValue(target, Coerce(value, prop.PropertyType, null));
				return;
			}
			if (dp != null && dobj != null)
			{
				dobj.SetValue(dp, Coerce(value, dp.PropertyType, null));
				return;
			}
			throw new XamlParseException("Cannot set '" + name + "' on " + target.GetType().Name);
		}

		private static object Coerce(object value, Type type, XElement context)
		{
			var text = value as string;
			if (text != null && type != typeof(string) && type != typeof(object))
				return ConvertText(text, type, context);
			return value;
		}

		// Converts an attribute's text to the type of the member it sets.
		internal static object ConvertText(string text, Type type, XElement context)
		{
			var underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
				type = underlying;
			var s = text.Trim();
			var inv = CultureInfo.InvariantCulture;
			if (type == typeof(string) || type == typeof(object))
				return text;
			if (type.IsEnum)
				return Enum.Parse(type, s, true);
			if (type == typeof(double))
				return s == "Auto" ? double.NaN : double.Parse(s, inv);
			if (type.IsPrimitive || type == typeof(decimal))
				return Convert.ChangeType(s, type, inv);
			if (type == typeof(Type))
				return ResolveTypeName(s, context);
			if (type == typeof(Uri))
				return new Uri(s, UriKind.RelativeOrAbsolute);
			if (type == typeof(TimeSpan))
				return TimeSpan.Parse(s, inv);
			if (type == typeof(Duration))
				return s == "Automatic" ? Duration.Automatic : new Duration(TimeSpan.Parse(s, inv));
			if (type == typeof(Thickness))
			{
				var n = Numbers(s);
				return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
			}
			if (type == typeof(GridLength))
			{
				if (string.Equals(s, "Auto", StringComparison.OrdinalIgnoreCase))
					return GridLength.Auto;
				if (s.EndsWith("*", StringComparison.Ordinal))
					return new GridLength(s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), inv), GridUnitType.Star);
				return new GridLength(double.Parse(s, inv));
			}
			if (type == typeof(Color))
				return ParseColor(s);
			if (type == typeof(Brush) || type == typeof(SolidColorBrush))
				return new SolidColorBrush(ParseColor(s));
			if (type == typeof(InputScope))
			{
				var scope = new InputScope();
				scope.Names.Add(new InputScopeName((InputScopeNameValue)Enum.Parse(typeof(InputScopeNameValue), s, true)));
				return scope;
			}
			if (type == typeof(KeyTime))
				return KeyTime.FromTimeSpan(TimeSpan.Parse(s, inv));
			if (type == typeof(PropertyPath))
				return new PropertyPath(s);
			if (type == typeof(ImageSource) || type == typeof(BitmapImage))
				return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
			// FontFamily and the like: built from the text.
			var ctor = type.GetConstructor(new[] { typeof(string) });
			if (ctor != null)
				return ctor.Invoke(new object[] { text });
			throw new XamlParseException("Cannot convert '" + text + "' to " + type.Name);
		}

		private static double[] Numbers(string s)
		{
			return s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
		}

		private static Color ParseColor(string s)
		{
			if (s.StartsWith("#", StringComparison.Ordinal))
			{
				var hex = s.Substring(1);
				if (hex.Length == 6)
					hex = "FF" + hex;
				var v = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
			}
			var named = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
			if (named == null)
				throw new XamlParseException("Unknown color '" + s + "'");
			return (Color)named.GetValue(null);
		}

		// ---- resources ----

		private static ResourceDictionary ResourcesOf(object o)
		{
			var dictionary = o as ResourceDictionary;
			if (dictionary != null)
				return dictionary;
			var fe = o as FrameworkElement;
			if (fe != null)
				return fe.HasResources ? fe.Resources : null;
			var prop = o == null ? null : FindProperty(o.GetType(), "Resources");
			return prop != null && prop.PropertyType == typeof(ResourceDictionary) ? (ResourceDictionary)prop.GetValue(o) : null;
		}

		// Looks a key up in the enclosing objects' resources (innermost first), then the application's,
		// then the phone theme's; null when none has it.
		internal static object FindResource(IList<object> scope, object key)
		{
			object value;
			for (var i = scope.Count - 1; i >= 0; i--)
			{
				var dictionary = ResourcesOf(scope[i]);
				if (dictionary != null && dictionary.TryGetResource(key, out value))
					return value;
			}
			var app = Application.Current;
			if (app != null && app.Resources != null && app.Resources.TryGetResource(key, out value))
				return value;
			return ThemeResources.Resources.TryGetResource(key, out value) ? value : null;
		}

		// ---- one reading of a XAML tree ----

		private sealed class Reader
		{
			private readonly object component;
			private readonly string source;
			// The objects enclosing the element being read, outermost first.
			private readonly List<object> scope;
			// Where x:Name registers; for a template, its root element once created.
			private FrameworkElement nameScope;
			// A template's names go to its root element.
			public bool IsTemplate;

			public Reader(object component, string source, List<object> scope, FrameworkElement nameScope)
			{
				this.component = component;
				this.source = source;
				this.scope = scope;
				this.nameScope = nameScope;
			}

			private XamlParseException Error(XObject at, string message, Exception inner = null)
			{
				var info = (IXmlLineInfo)at;
				var where = source + (info.HasLineInfo() ? "(" + info.LineNumber + "," + info.LinePosition + ")" : "");
				return new XamlParseException(where + ": " + message, inner);
			}

			public object Create(XElement e)
			{
				Type type;
				object o;
				try
				{
					type = ResolveType(e.Name.Namespace, e.Name.LocalName);
					o = Activator.CreateInstance(type);
				}
				catch (Exception ex)
				{
					if (ex is TargetInvocationException && ex.InnerException != null)
						ex = ex.InnerException;
					throw Error(e, "Cannot create " + e.Name.LocalName + ": " + ex.Message, ex);
				}
				if (nameScope == null && IsTemplate)
					nameScope = o as FrameworkElement;
				// A storyboard finds its Storyboard.TargetName elements in the name scope it was read in.
				var storyboard = o as Storyboard;
				if (storyboard != null)
					storyboard.NameScope = nameScope;
				Fill(o, e);
				return o;
			}

			// Applies an element's attributes and children to o.
			public void Fill(object o, XElement e)
			{
				var template = o as FrameworkTemplate;
				if (template != null)
				{
					template.Xml = e;
					template.Component = component;
					template.Scope = scope.ToArray();
					return;
				}

				scope.Add(o);
				var fe = o as FrameworkElement;
				if (fe != null)
				{
					// The style comes first so that the element's own attributes win over its setters.
					var style = e.Attribute("Style");
					if (style != null)
						SetAttribute(o, e, style);
					else if (!e.Elements().Any(c => c.Name.LocalName.EndsWith(".Style", StringComparison.Ordinal)))
					{
						var implicitStyle = FindResource(scope, o.GetType()) as Style;
						if (implicitStyle != null)
							implicitStyle.Apply(fe);
					}
					Style.MarkImplicitDone(fe);
				}

				foreach (var attr in e.Attributes())
				{
					if (attr.IsNamespaceDeclaration || attr.Name == ClassAttr || attr.Name == KeyAttr || attr.Name.LocalName == "Style" && attr.Name.Namespace == XNamespace.None)
						continue;
					SetAttribute(o, e, attr);
				}

				foreach (var child in e.Elements())
				{
					var dot = child.Name.LocalName.IndexOf('.');
					if (dot >= 0)
						SetPropertyElement(o, child, child.Name.LocalName.Substring(dot + 1));
					else
						AddContent(o, Create(child), child);
				}
				scope.RemoveAt(scope.Count - 1);
			}

			private void SetAttribute(object o, XElement e, XAttribute attr)
			{
				var name = attr.Name.LocalName;
				try
				{
					if (attr.Name == NameAttr || name == "Name" && attr.Name.Namespace == XNamespace.None)
					{
						SetName(o, attr.Value);
						return;
					}
					var dot = name.IndexOf('.');
					if (dot >= 0)
					{
						var ns = attr.Name.Namespace == XNamespace.None ? e.GetDefaultNamespace() : attr.Name.Namespace;
						SetAttached(o, ResolveType(ns, name.Substring(0, dot)), name.Substring(dot + 1), attr.Value, e);
						return;
					}
					var ev = o.GetType().GetEvent(name);
					if (ev != null)
					{
						WireEvent(o, ev, attr.Value);
						return;
					}
					var value = attr.Value;
					if (IsExtension(value))
					{
						var binding = Evaluate(value, e) as Binding;
						if (binding != null)
						{
							SetBinding(o, name, binding);
							return;
						}
						SetMember(o, name, Evaluate(value, e), false);
						return;
					}
					if (value.StartsWith("{}", StringComparison.Ordinal))
						value = value.Substring(2);
					var prop = FindProperty(o.GetType(), name);
					var dp = DependencyProperty.Find(o.GetType(), name);
					var type = prop != null ? prop.PropertyType : dp != null ? dp.PropertyType : typeof(string);
					SetMember(o, name, ConvertText(value, type, e), false);
				}
				catch (XamlParseException)
				{
					throw;
				}
				catch (Exception ex)
				{
					if (ex is TargetInvocationException && ex.InnerException != null)
						ex = ex.InnerException;
					throw Error(attr, "Cannot set " + name + "=\"" + attr.Value + "\" on " + o.GetType().Name + ": " + ex.Message, ex);
				}
			}

			private void SetName(object o, string name)
			{
				var prop = FindProperty(o.GetType(), "Name");
				if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string))
					prop.SetValue(o, name);
				if (nameScope != null)
					nameScope.RegisterName(name, o);
			}

			// Owner.Property="value": calls Owner.SetProperty(o, value).
			private void SetAttached(object o, Type owner, string name, string text, XElement e)
			{
				var setter = owner.GetMethod("Set" + name, BindingFlags.Public | BindingFlags.Static);
				if (setter == null)
					throw new XamlParseException("No attached property " + owner.Name + "." + name);
				var value = IsExtension(text) ? Evaluate(text, e) : ConvertText(text, setter.GetParameters()[1].ParameterType, e);
				setter.Invoke(null, new[] { o, value });
			}

			// An event attribute names a method of the component (the page, or the dictionary owning a template).
			private void WireEvent(object o, EventInfo ev, string methodName)
			{
				if (component == null)
					throw new XamlParseException("No object to handle event " + ev.Name);
				MethodInfo method = null;
				for (var t = component.GetType(); t != null && method == null; t = t.BaseType)
					method = t.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (method == null)
					throw new XamlParseException(component.GetType().Name + " has no method " + methodName);
				ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, component, method));
			}

			private static void SetBinding(object o, string name, Binding binding)
			{
				var fe = o as FrameworkElement;
				var dp = DependencyProperty.Find(o.GetType(), name);
				if (fe == null || dp == null)
					throw new XamlParseException("Cannot bind " + o.GetType().Name + "." + name + ": not a dependency property of an element");
				fe.SetBinding(dp, binding);
			}

			// <Type.Property>: one child of the property's type is set; otherwise the children are
			// added to the collection the property holds.
			private void SetPropertyElement(object o, XElement e, string name)
			{
				var prop = FindProperty(o.GetType(), name);
				if (prop == null)
					throw Error(e, o.GetType().Name + " has no property " + name);
				var children = e.Elements().ToList();
				object collection = null;
				foreach (var child in children)
				{
					var value = Create(child);
					if (children.Count == 1 && prop.CanWrite && (value == null || prop.PropertyType.IsInstanceOfType(value)))
					{
						prop.SetValue(o, value);
						return;
					}
					if (collection == null)
						collection = prop.GetValue(o);
					if (collection == null)
					{
						collection = Activator.CreateInstance(prop.PropertyType);
						prop.SetValue(o, collection);
					}
					if (!AddTo(collection, value, child))
						throw Error(child, "Cannot add " + child.Name.LocalName + " to " + o.GetType().Name + "." + name);
				}
			}

			private void AddContent(object o, object child, XElement e)
			{
				if (AddTo(o, child, e))
					return;
				// Content goes to the first property in a fixed list of names, not to the property
				// named by the type's ContentProperty attribute as in real XAML. A type whose
				// content property has another name cannot hold child elements here.
				foreach (var name in ContentProperties)
				{
					var prop = FindProperty(o.GetType(), name);
					if (prop == null)
						continue;
					if (name != "Content" && name != "Child" && AddTo(prop.GetValue(o), child, e))
						return;
					if (prop.CanWrite)
					{
						prop.SetValue(o, child);
						return;
					}
				}
				throw Error(e, o.GetType().Name + " cannot hold " + e.Name.LocalName);
			}

			// Adds to a dictionary (by x:Key, x:Name, or a style's target type) or to a list.
			private bool AddTo(object collection, object item, XElement e)
			{
				var dictionary = collection as ResourceDictionary;
				if (dictionary != null)
				{
					var merged = item as ResourceDictionary;
					object key = (string)e.Attribute(KeyAttr) ?? (string)e.Attribute(NameAttr);
					if (key == null && item is Style)
						key = ((Style)item).TargetType;
					if (key == null && merged != null)
						dictionary.MergedDictionaries.Add(merged);
					else if (key != null)
						dictionary[key] = item;
					else
						throw Error(e, "A resource needs an x:Key");
					return true;
				}
				if (collection is string || collection == null || !(collection is IEnumerable))
					return false;
				var list = collection as IList;
				if (list != null)
				{
					list.Add(item);
					return true;
				}
				var add = collection.GetType().GetMethod("Add", new[] { item.GetType() })
					?? collection.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1
						&& m.GetParameters()[0].ParameterType.IsInstanceOfType(item));
				if (add == null)
					return false;
				add.Invoke(collection, new[] { item });
				return true;
			}

			// ---- markup extensions ----

			private static bool IsExtension(string value)
			{
				return value.StartsWith("{", StringComparison.Ordinal) && !value.StartsWith("{}", StringComparison.Ordinal);
			}

			private object Evaluate(string text, XElement e)
			{
				var inner = text.Trim();
				inner = inner.Substring(1, inner.Length - 2).Trim();
				var space = inner.IndexOfAny(new[] { ' ', '\t', '\n', '\r' });
				var name = space < 0 ? inner : inner.Substring(0, space);
				var positional = new List<string>();
				var named = new List<KeyValuePair<string, string>>();
				if (space >= 0)
				{
					foreach (var part in SplitArguments(inner.Substring(space + 1)))
					{
						var eq = part.IndexOf('=');
						var brace = part.IndexOf('{');
						if (eq > 0 && (brace < 0 || eq < brace))
							named.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
						else
							positional.Add(part);
					}
				}
				// Extension names are matched as literal text, so the prefix is never resolved
				// through the xmlns declarations, and only these three are known.
				// {TemplateBinding} and {RelativeSource}, which real XAML supports, end in the
				// "Unknown markup extension" error.
				switch (name)
				{
					case "StaticResource":
					{
						var key = positional.Count > 0 ? positional[0] : named.First(n => n.Key == "ResourceKey").Value;
						var value = FindResource(scope, key);
						if (value == null)
							throw Error(e, "Resource '" + key + "' not found");
						return value;
					}
					case "x:Null":
						return null;
					case "Binding":
					{
						var binding = new Binding(positional.Count > 0 ? positional[0] : "");
						foreach (var arg in named)
						{
							var value = IsExtension(arg.Value) ? Evaluate(arg.Value, e) : arg.Value;
							if (arg.Key == "Path")
								binding.Path = new PropertyPath((string)value);
							else
								SetMember(binding, arg.Key, value, false);
						}
						return binding;
					}
				}
				throw Error(e, "Unknown markup extension {" + name + "}");
			}

			// Splits "a, b={X y, z}, c" on the commas outside braces.
			private static IEnumerable<string> SplitArguments(string text)
			{
				var depth = 0;
				var start = 0;
				for (var i = 0; i <= text.Length; i++)
				{
					if (i == text.Length || text[i] == ',' && depth == 0)
					{
						var part = text.Substring(start, i - start).Trim();
						if (part.Length > 0)
							yield return part;
						start = i + 1;
					}
					else if (text[i] == '{')
						depth++;
					else if (text[i] == '}')
						depth--;
				}
			}
		}
	}
}
