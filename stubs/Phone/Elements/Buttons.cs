// Stands in for System.Windows.Controls buttons: ButtonBase, Button, ToggleButton, CheckBox.
using System;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace System.Windows.Controls.Primitives
{
	public class ButtonBase : ContentControl
	{
		private bool pressed;

		public ButtonBase() { IsTabStop = true; }

		public event RoutedEventHandler Click;

		protected virtual void OnClick()
		{
			if (Click != null)
				Click(this, new RoutedEventArgs { OriginalSource = this });
		}

		// A press and a release on the button click it.
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			if (e.Handled || !IsEffectivelyEnabled)
				return;
			pressed = true;
			e.Handled = true;
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			// Clicks on any release after a press, without Silverlight's check that the pointer is
			// still over the button.
			if (!pressed || e.Handled)
				return;
			pressed = false;
			e.Handled = true;
			if (IsEffectivelyEnabled)
				OnClick();
		}
	}

	public class ToggleButton : ButtonBase
	{
		public static readonly DependencyProperty IsCheckedProperty =
			DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false, OnIsCheckedChanged));

		public bool? IsChecked
		{
			get { return (bool?)GetValue(IsCheckedProperty); }
			set { SetValue(IsCheckedProperty, value); }
		}

		public event RoutedEventHandler Checked;
		public event RoutedEventHandler Unchecked;

		private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var button = (ToggleButton)d;
			// A null value raises Unchecked here, while Silverlight raises Indeterminate instead.
			var handler = (bool?)e.NewValue == true ? button.Checked : button.Unchecked;
			if (handler != null)
				handler(button, new RoutedEventArgs { OriginalSource = button });
		}

		// A click flips the check, then raises Click.
		protected override void OnClick()
		{
			IsChecked = IsChecked != true;
			base.OnClick();
		}
	}
}

namespace System.Windows.Controls
{
	public class Button : ButtonBase
	{
	}

	public class CheckBox : ToggleButton
	{
	}
}
