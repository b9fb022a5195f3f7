/*
 * Shows the trains returned by TrainActions.LoadTrainsList in a grid and closes as soon as the
 * selection changes, leaving the chosen item in selectedTrainItem for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Calibrator
{
    /// <summary>
    /// Логика взаимодействия для TrainSelectWindow.xaml
    /// </summary>
    public partial class TrainSelectWindow : Window
    {
        /// <summary>
        /// Stays null if the window closes before anything is selected.
        /// </summary>
        public TrainItem selectedTrainItem;

        public TrainSelectWindow()
        {
            InitializeComponent();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            trains_list_view.ItemsSource = null;

            List<TrainItem> list = TrainActions.LoadTrainsList();

            trains_list_view.ItemsSource = list;
        }

        private void trains_list_view_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            try {

                TrainItem item = (sender as DataGrid).SelectedItem as TrainItem;

                selectedTrainItem = item;
                
            } catch { }

            // Runs even when the cast fails, so any selection change ends the dialog.
            this.Close();
        }
    }
}
