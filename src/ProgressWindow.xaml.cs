/*
 * Progress dialog that shows a percentage and a message and lets the user cancel. The caller
 * creates the token source, passes it in and watches its token, and the window's only part in
 * cancelling is to signal that source.
 */
using System.Threading;
using System.Windows;

namespace LorbeVan
{
    public partial class ProgressWindow : Window
    {
        #region Variables
        private CancellationTokenSource _cancelSource;
        #endregion

        #region Window Methods
        public ProgressWindow(CancellationTokenSource CancelSource)
        {
            InitializeComponent();
            _cancelSource = CancelSource;
        }

        /// <summary>
        /// Sets controls directly, so callers must run it on the window's UI thread.
        /// </summary>
        public void UpdateProgress(int percent, string message)
        {
            PercentBar.Value = percent;
            MessageText.Text = message;
        }
        #endregion

        #region UI Events
        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            _cancelSource.Cancel();
        }
        #endregion
    }
}
