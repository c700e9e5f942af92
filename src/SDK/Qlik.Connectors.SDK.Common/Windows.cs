/*
 * Holds the SDK's editor contract, the connection view model contract, and a dialog that builds a
 * select statement. DefaultEditorController returns the dialog's statement only when it ends with
 * OK, otherwise the value passed in.
 */
using System.Windows;
using System.Windows.Controls;
using Autofac.Features.Indexed;
using Qlik.Connectors.SDK.Common.Services;
using Qlik.Connectors.SDK.Common.Source;
using Qlik.Connectors.SDK.Common.Windows.Select;

namespace Qlik.Connectors.SDK.Common.Windows
{
    public interface IEditorController
    {
        string Edit(string value);
    }

    public class DefaultEditorController(IIndex<string, Window> windows) : IEditorController
    {
        public string Edit(string value)
        {
            // The window registered under this key must be a SelectBuilderDialog, or the cast
            // throws.
            var dialog = (SelectBuilderDialog)windows["SelectBuilderDialog"];
            return dialog.ShowDialog() == true ? dialog.SelectStatement : value;
        }
    }
}

namespace Qlik.Connectors.SDK.Common.Windows.Connection
{
    public interface IConnectionDialogViewModel
    {
        string ConnectionString { get; set; }
    }
}

namespace Qlik.Connectors.SDK.Common.Windows.Select
{
    public class SelectBuilderDialog : Window
    {
        public string SelectStatement { get; private set; }

        public SelectBuilderDialog(ISourceMetadataService metadataService, IQueryBuilderService queryBuilder)
        {
            var tables = new ListBox { ItemsSource = metadataService.GetTables() };
            var ok = new Button { Content = "OK" };
            // OK with nothing selected does nothing and leaves the dialog open. Otherwise the
            // table's fields are read and built into a select: with OdbcQueryBuilderService,
            // public.customers with id, name and balance gives SELECT "id", "name", "balance" FROM
            // "public"."customers".
            ok.Click += (sender, e) =>
            {
                var table = (string)tables.SelectedItem;
                if (table == null)
                    return;
                SelectStatement = queryBuilder.BuildSelect(table, metadataService.GetFields(table));
                DialogResult = true;
            };
            Content = new StackPanel { Children = { tables, ok } };
        }
    }
}
