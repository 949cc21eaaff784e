// Stands in for the phone theme's built-in resources (the dark theme's Phone* colours, brushes, fonts and text styles).
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows
{
	public static class ThemeResources
	{
		private static ResourceDictionary resources;

		// Looked up after the application's own resources, by {StaticResource} and by Application.Resources.
		public static ResourceDictionary Resources
		{
			get { return resources ?? (resources = Create()); }
		}

		private static ResourceDictionary Create()
		{
			// Only the dark theme is built here, with one fixed accent colour; on the phone these
			// resources follow the user's chosen theme and accent, and the phone defines many more
			// Phone* keys than these, so any other key is simply not found.
			var r = new ResourceDictionary();
			AddColor(r, "Foreground", 0xFFFFFFFF);
			AddColor(r, "Background", 0xFF000000);
			AddColor(r, "ContrastForeground", 0xFF000000);
			AddColor(r, "ContrastBackground", 0xFFFFFFFF);
			AddColor(r, "Accent", 0xFF1BA1E2);
			AddColor(r, "Chrome", 0xFF1F1F1F);
			AddColor(r, "Subtle", 0x99FFFFFF);
			AddColor(r, "Disabled", 0x66FFFFFF);
			AddColor(r, "Inactive", 0x33FFFFFF);
			AddColor(r, "Border", 0xBFFFFFFF);
			AddColor(r, "TextBox", 0xBFFFFFFF);
			AddColor(r, "Semitransparent", 0xAA000000);
			r["PhoneBorderThickness"] = new Thickness(3);
			r["PhoneHorizontalMargin"] = new Thickness(12, 0, 12, 0);
			r["PhoneVerticalMargin"] = new Thickness(0, 12, 0, 12);
			r["PhoneMargin"] = new Thickness(12);
			r["PhoneTouchTargetOverhang"] = new Thickness(12);

			r["PhoneFontFamilyNormal"] = new FontFamily("Segoe WP");
			r["PhoneFontFamilyLight"] = new FontFamily("Segoe WP Light");
			r["PhoneFontFamilySemiLight"] = new FontFamily("Segoe WP SemiLight");
			r["PhoneFontFamilySemiBold"] = new FontFamily("Segoe WP Semibold");
			r["PhoneFontSizeSmall"] = 18.667;
			r["PhoneFontSizeNormal"] = 20.0;
			r["PhoneFontSizeMedium"] = 22.667;
			r["PhoneFontSizeMediumLarge"] = 25.333;
			r["PhoneFontSizeLarge"] = 32.0;
			r["PhoneFontSizeExtraLarge"] = 42.667;
			r["PhoneFontSizeExtraExtraLarge"] = 72.0;
			r["PhoneFontSizeHuge"] = 186.667;

			var normal = TextStyle(r, null, "PhoneTextNormalStyle", "PhoneFontFamilyNormal", "PhoneFontSizeNormal", "PhoneForegroundBrush");
			TextStyle(r, normal, "PhoneTextSubtleStyle", null, null, "PhoneSubtleBrush");
			TextStyle(r, normal, "PhoneTextAccentStyle", null, null, "PhoneAccentBrush");
			TextStyle(r, normal, "PhoneTextSmallStyle", null, "PhoneFontSizeSmall", "PhoneSubtleBrush");
			TextStyle(r, normal, "PhoneTextLargeStyle", "PhoneFontFamilySemiLight", "PhoneFontSizeLarge", null);
			TextStyle(r, normal, "PhoneTextExtraLargeStyle", "PhoneFontFamilySemiLight", "PhoneFontSizeExtraLarge", null);
			TextStyle(r, normal, "PhoneTextTitle1Style", "PhoneFontFamilySemiLight", "PhoneFontSizeExtraExtraLarge", null);
			TextStyle(r, normal, "PhoneTextTitle2Style", "PhoneFontFamilySemiLight", "PhoneFontSizeLarge", null);
			TextStyle(r, normal, "PhoneTextTitle3Style", null, "PhoneFontSizeMedium", null);
			return r;
		}

		private static void AddColor(ResourceDictionary r, string name, uint argb)
		{
			var color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
			r["Phone" + name + "Color"] = color;
			r["Phone" + name + "Brush"] = new SolidColorBrush(color);
		}

		private static Style TextStyle(ResourceDictionary r, Style basedOn, string key, string fontFamily, string fontSize, string foreground)
		{
			var style = new Style(typeof(TextBlock)) { BasedOn = basedOn };
			if (fontFamily != null)
				style.Setters.Add(new Setter("FontFamily", r[fontFamily]));
			if (fontSize != null)
				style.Setters.Add(new Setter("FontSize", r[fontSize]));
			if (foreground != null)
				style.Setters.Add(new Setter("Foreground", r[foreground]));
			if (basedOn == null)
				style.Setters.Add(new Setter("Margin", r["PhoneHorizontalMargin"]));
			r[key] = style;
			return style;
		}
	}
}
