/*
 * Builds the Size column, whose cells show a size for files and a measure button for folders whose
 * size still needs measuring, and registers the command binding behind that button. The button's
 * caption and tooltip are placed in the grid's resources so the parsed template can find them as
 * dynamic resources. The column is returned to ConfigureColumns and also kept in sizeColumn, whose
 * visibility CanMeasureSize checks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace NasDesk;

public sealed partial class FileBrowserView
{
    private DataGridColumn CreateSizeColumn()
    {
        // Set before the template is parsed; the DynamicResource lookups in each cell resolve
        // through the grid's resources.
        files.Resources["NasBox.FolderSize.Caption"] =
            ExplorerText.Get("MeasureFolder");
        files.Resources["NasBox.FolderSize.Tip"] =
            ExplorerText.Get("MeasureFolderTip");

        // A routed command lets each folder's size cell request its
        // measurement.
        CommandBindings.Add(new CommandBinding(
            MeasureFolderSize, MeasureSize, (_, e) =>
            {
                // The comparison with true also covers a null listing, which disables the button.
                e.CanExecute = e.Parameter is NasFile item &&
                    item.NeedsDirectorySize && CanMeasureSize() &&
                    !sizeWorkerRunning && listing?.Rows.Contains(item) == true;
                e.Handled = true;
            }));
        // Hiding the view stops a running measurement.
        IsVisibleChanged += (_, _) => UpdateDirectorySizeAvailability();

        // The IsMeasuringDirectory trigger comes after NeedsDirectorySize, so while a measurement
        // runs it wins and shows the value text instead of the button. The local prefix resolves
        // FileBrowserView through the assembly named in the namespace mapping, so parsing depends
        // on that assembly name.
        var template = (DataTemplate)XamlReader.Parse(
        """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" xmlns:local="clr-namespace:NasDesk;assembly=NasBox">
          <Grid>
            <TextBlock x:Name="value" Text="{Binding SizeText}" VerticalAlignment="Center" />
            <Button x:Name="measure" Visibility="Collapsed" HorizontalAlignment="Left" VerticalAlignment="Center"
                Padding="6,2" Margin="0" MinHeight="22" Command="{x:Static local:FileBrowserView.MeasureFolderSize}"
                CommandParameter="{Binding}" Content="{DynamicResource NasBox.FolderSize.Caption}"
                ToolTip="{DynamicResource NasBox.FolderSize.Tip}" ToolTipService.ShowOnDisabled="True" />
          </Grid>
          <DataTemplate.Triggers>
            <DataTrigger Binding="{Binding NeedsDirectorySize}" Value="True">
              <Setter TargetName="value" Property="Visibility" Value="Collapsed" />
              <Setter TargetName="measure" Property="Visibility" Value="Visible" />
            </DataTrigger>
            <DataTrigger Binding="{Binding IsMeasuringDirectory}" Value="True">
              <Setter TargetName="value" Property="Visibility" Value="Visible" />
              <Setter TargetName="measure" Property="Visibility" Value="Collapsed" />
            </DataTrigger>
          </DataTemplate.Triggers>
        </DataTemplate>
        """);
        // A template column is only sortable when SortMemberPath is set, so this is what lets the
        // grid raise Sorting for it; the server field actually used comes from columnFields.
        sizeColumn = new DataGridTemplateColumn
        {
            Header = DesktopText.Get("FileBrowserView.SizeColumn"),
            CellTemplate = template,
            SortMemberPath = "size",
            Width = 110
        };
        return sizeColumn;
    }
}
