/*
 * A modal dialog that starts a device search as soon as it loads, lists what it finds in a
 * read-only grid, and hands back the chosen address through SelectedAddress with DialogResult set
 * to true. SearchAsync runs both from Loaded and from the Refresh button. The busy flag stops two
 * searches from overlapping and keeps Select disabled while one runs. The closed flag and the
 * lifetime token cancel an in-flight search and keep its results away from the UI once the window
 * has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Data;
namespace NasDesk;
public sealed class SynologyDiscoveryWindow:Window
{
 readonly DataGrid grid=new(){IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single,SelectionUnit=DataGridSelectionUnit.FullRow,HeadersVisibility=DataGridHeadersVisibility.Column};
 readonly Button refresh,select;readonly TextBlock status=Theme.Label("",13,Theme.Muted);
 /// <summary>
 /// Cancelled and disposed in the Closed handler, so a FindAsync call still running when the window
 /// closes sees its token cancelled.
 /// </summary>
 readonly CancellationTokenSource lifetime=new();
 /// <summary>
 /// busy is true from the start of SearchAsync until its finally block; closed is set once, on
 /// Closed, and never cleared.
 /// </summary>
 bool busy,closed;
 public string? SelectedAddress{get;private set;}
 public SynologyDiscoveryWindow()
 {
  SetResourceReference(StyleProperty,typeof(Window));Title=T("Title");Width=650;Height=440;MinWidth=350;MinHeight=290;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;
  var root=new DockPanel{Margin=new(18)};var heading=Theme.Label(Title,22);heading.Margin=new(0,0,0,12);DockPanel.SetDock(heading,Dock.Top);root.Children.Add(heading);
  var footer=new StackPanel{Margin=new(0,12,0,0)};footer.Children.Add(status);
  var buttons=new WrapPanel{Margin=new(0,6,0,0)};
  refresh=Theme.Button(T("Refresh"),T("Refresh"),async(_,_)=>await SearchAsync());
  select=Theme.Button(T("Select"),T("Select"),(_,_)=>SelectAddress());select.IsEnabled=false;
  var close=Theme.Button(T("Close"),T("Close"),(_,_)=>Close());close.IsCancel=true;
  buttons.Children.Add(select);buttons.Children.Add(refresh);buttons.Children.Add(close);footer.Children.Add(buttons);
  DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
  // Each column binds to the Row property of the same name.
  foreach(var column in new[]{"Name","Address","Port"})
  {
   var style=new Style(typeof(TextBlock),DataGridTextColumn.DefaultElementStyle);
   style.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));
   // The tooltip repeats the cell text, so long values stay readable when wrapped.
   style.Setters.Add(new Setter(ToolTipProperty,new Binding(column)));
   // Address takes twice the star share of Name and Port, which is 2* against 1* each, or half of
   // the grid width.
   grid.Columns.Add(new DataGridTextColumn{Header=T(column),Binding=new Binding(column),ElementStyle=style,Width=new(column=="Address"?2.0:1.0,DataGridLengthUnitType.Star)});
  }
  AutomationProperties.SetName(grid,Title);
  // Select is enabled only while no search runs and a Row is selected; SearchAsync clears
  // ItemsSource, and that also clears the selection.
  grid.SelectionChanged+=(_,_)=>select.IsEnabled=!busy&&grid.SelectedItem is Row;
  root.Children.Add(grid);Content=root;
  Loaded+=async(_,_)=>await SearchAsync();
  // Cancel must come before Dispose, because calling Cancel on a disposed CancellationTokenSource
  // throws ObjectDisposedException.
  Closed+=(_,_)=>{closed=true;lifetime.Cancel();lifetime.Dispose();};
 }
 static string T(string key)=>SynologyDiscoveryText.Get(key);
 /// <summary>
 /// The guards repeat the button state checks. Setting DialogResult ends a ShowDialog call and
 /// closes the window.
 /// </summary>
 void SelectAddress(){if(busy||closed||grid.SelectedItem is not Row row)return;SelectedAddress=row.Address;DialogResult=true;}
 async Task SearchAsync()
 {
  // The early return keeps a second search from starting. The list is cleared and the buttons are
  // disabled before the first await.
  if(busy||closed)return;busy=true;refresh.IsEnabled=false;select.IsEnabled=false;grid.ItemsSource=null;status.Text=T("Searching");
  try
  {
   // The window can close during the await, so the UI is not touched afterwards.
   var result=await SynologyDiscovery.FindAsync(lifetime.Token);if(closed)return;
   grid.ItemsSource=result.Devices.Select(item=>new Row(item.Name,item.Address,T(item.SuggestedPort?"Suggested":"Announced"))).ToArray();
   // With zero working interfaces the status reads Failed even if the device list is non-empty;
   // otherwise an empty list reads Empty and any device reads Found.
   status.Text=T(result.WorkingInterfaces==0?"Failed":result.Devices.Length==0?"Empty":"Found");
  }
  catch(OperationCanceledException)when(closed){}
  catch(Exception ex)when(ex is System.Net.NetworkInformation.NetworkInformationException or System.Net.Sockets.SocketException or UnauthorizedAccessException or PlatformNotSupportedException)
  {
   // Only the listed network and platform exceptions become the Failed status, and only while the
   // window is still open.
   if(!closed)status.Text=T("Failed");
  }
  finally{busy=false;if(!closed)refresh.IsEnabled=true;}
 }
 /// <summary>
 /// Port holds a localized label (Suggested or Announced), not a port number.
 /// </summary>
 sealed record Row(string Name,string Address,string Port);
}
