// Generated from Terminal.xaml as the phone SDK's build did: the page's base class, a field per x:Name
// and InitializeComponent, which loads the XAML at run time.
using System;
using System.Windows;

namespace Obralio.PuTTY
{
    public partial class Terminal : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal System.Windows.Media.Animation.Storyboard ShowSizeTip;
        internal System.Windows.Controls.Grid LayoutRoot;
        internal System.Windows.Controls.ColumnDefinition OverhangAllowance;
        internal System.Windows.Controls.DrawingSurface DrawingSurface;
        internal System.Windows.Controls.Border SizeTipContainer;
        internal System.Windows.Controls.TextBlock SizeTip;
        internal System.Windows.Controls.Grid PastePanel;
        internal System.Windows.Controls.TextBox PasteBox;
        internal System.Windows.Controls.Grid HorzAppBar;
        internal System.Windows.Controls.Button BtnOpenUrl;
        internal Obralio.PuTTY.Keyboard Keyboard;
        internal System.Windows.Controls.Border SelectionPanel;
        internal System.Windows.Controls.StackPanel SelectionStack;
        internal Microsoft.Phone.Controls.ToggleSwitch BlockSelSwitch;
        internal System.Windows.Controls.Button BtnCancelSelection;
        internal System.Windows.Controls.Button BtnCopy;
        internal System.Windows.Controls.StackPanel InputPanel;
        internal System.Windows.Controls.TextBox TxtInput;
        internal System.Windows.Controls.PasswordBox PassInput;
        internal System.Windows.Controls.Grid KeyboardSettingsOverlay;
        internal Obralio.PuTTY.Editors.ValuedList KeyboardLayout;
        internal Microsoft.Phone.Controls.ToggleSwitch KeyboardSoundSwitch;
        internal Microsoft.Phone.Controls.ToggleSwitch TallKeysSwitch;
        internal System.Windows.Controls.Grid UriContainer;
        internal System.Windows.Controls.ListBox UriList;
        internal System.Windows.Controls.Grid Blocker;

        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/PuTTY;component/Terminal.xaml", UriKind.Relative));
            ShowSizeTip = (System.Windows.Media.Animation.Storyboard)FindName("ShowSizeTip");
            LayoutRoot = (System.Windows.Controls.Grid)FindName("LayoutRoot");
            OverhangAllowance = (System.Windows.Controls.ColumnDefinition)FindName("OverhangAllowance");
            DrawingSurface = (System.Windows.Controls.DrawingSurface)FindName("DrawingSurface");
            SizeTipContainer = (System.Windows.Controls.Border)FindName("SizeTipContainer");
            SizeTip = (System.Windows.Controls.TextBlock)FindName("SizeTip");
            PastePanel = (System.Windows.Controls.Grid)FindName("PastePanel");
            PasteBox = (System.Windows.Controls.TextBox)FindName("PasteBox");
            HorzAppBar = (System.Windows.Controls.Grid)FindName("HorzAppBar");
            BtnOpenUrl = (System.Windows.Controls.Button)FindName("BtnOpenUrl");
            Keyboard = (Obralio.PuTTY.Keyboard)FindName("Keyboard");
            SelectionPanel = (System.Windows.Controls.Border)FindName("SelectionPanel");
            SelectionStack = (System.Windows.Controls.StackPanel)FindName("SelectionStack");
            BlockSelSwitch = (Microsoft.Phone.Controls.ToggleSwitch)FindName("BlockSelSwitch");
            BtnCancelSelection = (System.Windows.Controls.Button)FindName("BtnCancelSelection");
            BtnCopy = (System.Windows.Controls.Button)FindName("BtnCopy");
            InputPanel = (System.Windows.Controls.StackPanel)FindName("InputPanel");
            TxtInput = (System.Windows.Controls.TextBox)FindName("TxtInput");
            PassInput = (System.Windows.Controls.PasswordBox)FindName("PassInput");
            KeyboardSettingsOverlay = (System.Windows.Controls.Grid)FindName("KeyboardSettingsOverlay");
            KeyboardLayout = (Obralio.PuTTY.Editors.ValuedList)FindName("KeyboardLayout");
            KeyboardSoundSwitch = (Microsoft.Phone.Controls.ToggleSwitch)FindName("KeyboardSoundSwitch");
            TallKeysSwitch = (Microsoft.Phone.Controls.ToggleSwitch)FindName("TallKeysSwitch");
            UriContainer = (System.Windows.Controls.Grid)FindName("UriContainer");
            UriList = (System.Windows.Controls.ListBox)FindName("UriList");
            Blocker = (System.Windows.Controls.Grid)FindName("Blocker");
        }
    }
}
