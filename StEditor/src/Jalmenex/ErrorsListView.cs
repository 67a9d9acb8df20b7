using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Jalmenex.STEditor.Editor.Errors;

/// <summary>
/// Панель ошибок файла: знак «!» перед счётчиком, фильтр и таблица ошибок (строка, колонка,
/// сообщение). Данные — из модели вида (DataContext).
/// </summary>
public sealed class ErrorsListView : UserControl
{
    /// <summary>
    /// Builds the whole panel in code; every binding path below is resolved against the DataContext
    /// view model.
    /// </summary>
    public ErrorsListView()
    {
        var mark = new TextBlock
        {
            Text = "!", FontWeight = FontWeights.Bold, Foreground = Brushes.OrangeRed,
            Margin = new Thickness(0, 0, 6, 0), Visibility = Visibility.Collapsed
        };
        var count = new TextBlock();
        count.SetBinding(TextBlock.TextProperty, new Binding("CurrentErrorsCountMessage"));
        var counter = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        counter.Children.Add(mark);
        counter.Children.Add(count);

        // The view model gets the item index, not its text, so reordering these items changes
        // which filter each one selects.
        var filter = new ComboBox { Width = 200, ItemsSource = new[] { "Все ошибки", "Ошибки в строке курсора" } };
        filter.SetBinding(Selector.SelectedIndexProperty, new Binding("SelectedFilteringIndex"));
        DockPanel.SetDock(filter, Dock.Right);
        var header = new DockPanel { Margin = new Thickness(4) };
        // The right-docked filter goes in before the counter because a DockPanel's last child
        // fills the leftover space.
        header.Children.Add(filter);
        header.Children.Add(counter);

        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "Строка", Binding = new Binding("Line") });
        grid.Columns.Add(new DataGridTextColumn { Header = "Колонка", Binding = new Binding("Column") });
        grid.Columns.Add(new DataGridTextColumn { Header = "Сообщение", Binding = new Binding("Message"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("VisibleErrors"));

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        // The header is added first so that the grid, as last child, takes all remaining height.
        root.Children.Add(header);
        root.Children.Add(grid);
        Content = root;
    }
}
