// Stands in for System.Windows.VisualStateManager: a control's visual state is only remembered.
using System;
using System.Windows.Controls;

namespace System.Windows
{
	public static class VisualStateManager
	{
		public static bool GoToState(Control control, string stateName, bool useTransitions)
		{
			control.VisualState = stateName;
			return true;
		}
	}
}
