/*
 * Borderless main window that loads the licence and terms texts from files in the application's
 * base directory into two text boxes. It can be dragged by a rectangle.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace InstallerUI
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
            // Any read failure is swallowed. If the first file fails, the second read is skipped,
            // and both boxes keep whatever the markup set.
            try
            {
                var directory = AppDomain.CurrentDomain.BaseDirectory;
                tbEULA.Text = File.ReadAllText(directory + "License.txt");
                tbTOS.Text = File.ReadAllText(directory + "tos.txt");
            }

            catch (Exception)
            {
            }
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }

}
