/*
 * Builds the app's Shell from its XAML and binds that markup to the shell itself.
 */
using Xamarin.Forms;

namespace rfid2net
{
    public partial class AppShell : Xamarin.Forms.Shell
    {
        public AppShell()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this shell's own properties.
            BindingContext = this;
        }

    }
}
