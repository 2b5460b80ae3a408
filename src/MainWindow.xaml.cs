using System.Windows;
using VeltaBex.ViewModels;

namespace VeltaBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private MainViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainViewModel();
            DataContext = _viewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The play button is disabled while stopped, so the first track starts here.
            _viewModel.Play();
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.HistoryPrev();
        }

        private void playButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Play();
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.HistoryNext();
        }
    }
}
