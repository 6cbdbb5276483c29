/*
 * Stands in for MessageBox.Show with a plain WPF window that shows the message above a
 * right-aligned row of buttons matching the MessageBoxButton value, shown modally. The owner
 * defaults to an active window on the calling thread and is attached only if visible. The window
 * is centred on that owner when one is found, otherwise on the screen.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace TordaLio;
public static class SilentMessageBox {
 public static MessageBoxResult Show(string message,string caption="Norvetro's Hoster Plus",MessageBoxButton buttons=MessageBoxButton.OK,MessageBoxImage image=MessageBoxImage.None,MessageBoxResult defaultResult=MessageBoxResult.None,MessageBoxOptions options=MessageBoxOptions.None)=>Show(null,message,caption,buttons,image,defaultResult,options);
 public static MessageBoxResult Show(Window owner,string message,string caption="Norvetro's Hoster Plus",MessageBoxButton buttons=MessageBoxButton.OK,MessageBoxImage image=MessageBoxImage.None,MessageBoxResult defaultResult=MessageBoxResult.None,MessageBoxOptions options=MessageBoxOptions.None) {
  owner??=Application.Current?.Windows.OfType<Window>().FirstOrDefault(w=>w.Dispatcher.CheckAccess()&&w.IsActive);
  var window=new Window {
   Title=caption,SizeToContent=SizeToContent.WidthAndHeight,Width=480,MaxHeight=650,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,
   Background=Brushes.White,Foreground=Brushes.Black,WindowStartupLocation=owner==null?WindowStartupLocation.CenterScreen:WindowStartupLocation.CenterOwner
  };
  if(owner?.IsVisible==true)window.Owner=owner;
  // This is the result if the window closes without a button: No for YesNo, OK for OK, otherwise
  // Cancel.
  MessageBoxResult result=buttons==MessageBoxButton.YesNo?MessageBoxResult.No:buttons==MessageBoxButton.OK?MessageBoxResult.OK:MessageBoxResult.Cancel;
  var root=new StackPanel {Margin=new Thickness(22)};
  root.Children.Add(new TextBlock {Text=message,TextWrapping=TextWrapping.Wrap,FontSize=15,Margin=new Thickness(0,0,0,20)});
  var buttonPanel=new StackPanel {Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
  MessageBoxResult[] choices=buttons switch{MessageBoxButton.YesNo=>new[]{MessageBoxResult.Yes,MessageBoxResult.No},MessageBoxButton.YesNoCancel=>new[]{MessageBoxResult.Yes,MessageBoxResult.No,MessageBoxResult.Cancel},MessageBoxButton.OKCancel=>new[]{MessageBoxResult.OK,MessageBoxResult.Cancel},_=>new[]{MessageBoxResult.OK}};
  foreach(MessageBoxResult choice in choices) {
   // The default button is defaultResult, or the first choice when that is None. Cancel and No
   // buttons are marked IsCancel, so YesNoCancel with no default makes YES the Enter button and
   // marks both NO and CANCEL as cancel buttons.
   var button=new Button {Content=choice.ToString().ToUpperInvariant(),MinWidth=85,Padding=new Thickness(12,8,12,8),Margin=new Thickness(8,0,0,0),
    IsDefault=choice==(defaultResult==MessageBoxResult.None?choices[0]:defaultResult),IsCancel=choice==MessageBoxResult.Cancel||choice==MessageBoxResult.No};
   // Each click records its choice in the captured result before closing, so ShowDialog's caller
   // gets it.
   button.Click+=(_,_)=>{result=choice;window.Close();};
   buttonPanel.Children.Add(button);
  }
  root.Children.Add(buttonPanel);
  window.Content=root;
  window.ShowDialog();
  return result;
 }
}
