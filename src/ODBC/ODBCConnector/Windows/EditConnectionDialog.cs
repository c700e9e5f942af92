/*
 * Edits a connection string in a window. The controller copies the current value into the view
 * model, shows the window keyed ConnectionDialog, and returns the view model's string if the
 * dialog ends with OK, otherwise the value it was given. The edit only comes back if the dialog
 * and the controller share one view model instance.
 */
using System.Windows;
using System.Windows.Controls;
using Autofac.Features.Indexed;
using Qlik.Connectors.SDK.Common.Windows;
using Qlik.Connectors.SDK.Common.Windows.Connection;

namespace Qlik.Connectors.Odbc.Windows
{
    public class ConnectionDialogViewModel : IConnectionDialogViewModel
    {
        public string ConnectionString { get; set; }
    }

    public class EditConnectionDialog : Window
    {
        public EditConnectionDialog(IConnectionDialogViewModel viewModel)
        {
            DataContext = viewModel;
            var connectionString = new TextBox();
            connectionString.SetBinding(TextBox.TextProperty, nameof(viewModel.ConnectionString));
            var ok = new Button { Content = "OK" };
            // Setting DialogResult closes the window and makes ShowDialog return true.
            ok.Click += (sender, e) => DialogResult = true;
            Content = new StackPanel { Children = { connectionString, ok } };
        }
    }

    public class CustomConnectionEditorController(IIndex<string, Window> windows, IConnectionDialogViewModel viewModel) : IEditorController
    {
        public string Edit(string value)
        {
            viewModel.ConnectionString = value;
            return windows["ConnectionDialog"].ShowDialog() == true ? viewModel.ConnectionString : value;
        }
    }
}
