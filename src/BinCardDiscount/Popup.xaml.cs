/*
 * Notice window that closes when its OK button is clicked; DiscountHandler runs it on its own
 * dispatcher thread.
 */
using LormeDor.Front.Branorex.Extra;
using System.Windows;

namespace LormeDor.Front.Branorex.BinCardDiscount
{
    public partial class Popup : Window
    {
        public Popup()
        {
            InitializeComponent();
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
