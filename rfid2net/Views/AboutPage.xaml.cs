/*
 * Page whose content comes from its XAML, loaded in the constructor.
 */
using Xamarin.Forms;

namespace rfid2net.Views
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
