/*
 * Shows the license page and only loads its XAML content.
 */
using Microsoft.Phone.Controls;

namespace Obralio.PuTTY
{
    public partial class License : PhoneApplicationPage
    {
        public License()
        {
            InitializeComponent();
        }
    }
}
