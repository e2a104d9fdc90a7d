/*
 * Shows a side-by-side preview of an enhancement, with the left pane holding the dialog's own
 * downsampled copy of the scan and the right pane the result of ImageProcessor.Apply on that copy.
 * When the window loads, the copy is processed on a background task, turned into a WPF image, and
 * the apply button is enabled. Cancel and closing both signal one shared cancellation source.
 * After closing, a continuation on the running task disposes the token source and the copy, so
 * they are not disposed while the background work may still be reading them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysDrawing = System.Drawing;
using SysImaging = System.Drawing.Imaging;
namespace WelsaTec.Scan {
internal sealed class EnhancementPreviewDialog : Window {
 /// <summary>
 /// running keeps the background task so the Closed handler can wait for it before disposing; it
 /// stays null until the preview starts.
 /// </summary>
 private readonly SysDrawing.Bitmap source;private readonly EnhanceOptions options;private readonly Image after=new Image{Stretch=Stretch.Uniform};private readonly TextBlock state=new TextBlock{FontSize=16,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};private readonly Button apply;private readonly CancellationTokenSource cancellation=new CancellationTokenSource();private Task<SysDrawing.Bitmap> running;
 /// <summary>
 /// The dialog owns a private copy of the input, capped at 1800 pixels wide, and disposes it once
 /// it is closed and the background enhancement has ended; the caller keeps ownership of the
 /// bitmap it passed in.
 /// </summary>
 public EnhancementPreviewDialog(Window owner,SysDrawing.Bitmap input,EnhanceOptions enhance){Owner=owner;source=Downsample(input,1800);options=enhance;Title=L.T("preview")+" · "+L.T("enhance");Width=Math.Min(1060,SystemParameters.WorkArea.Width-32);Height=Math.Min(720,SystemParameters.WorkArea.Height-32);MinWidth=420;MinHeight=360;WindowStartupLocation=WindowStartupLocation.CenterOwner;FontFamily=new FontFamily("Segoe UI");FontSize=16;Background=Brushes.White;var g=new Grid{Margin=new Thickness(18)};g.RowDefinitions.Add(new RowDefinition());g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition());g.Children.Add(Pane(L.T("original"),new Image{Source=Source(source),Stretch=Stretch.Uniform}));var modified=Pane(L.T("modified"),new Grid());var grid=(Grid)modified.Children[1];grid.Children.Add(after);state.Text=L.T("processing");state.HorizontalAlignment=HorizontalAlignment.Center;grid.Children.Add(state);Grid.SetColumn(modified,1);g.Children.Add(modified);var bar=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};var cancel=Button(L.T("cancel"),false);apply=Button(L.T("apply_selected"),true);apply.IsEnabled=false;cancel.Click+=(sender,args)=>{cancellation.Cancel();DialogResult=false;};apply.Click+=(sender,args)=>DialogResult=true;bar.Children.Add(cancel);bar.Children.Add(apply);Grid.SetRow(bar,1);Grid.SetColumnSpan(bar,2);g.Children.Add(bar);Content=g;Loaded+=LoadPreview;Closing+=(sender,args)=>cancellation.Cancel();Closed+=(sender,args)=>(running??Task.CompletedTask).ContinueWith(done=>{cancellation.Dispose();source.Dispose();});}
 /// <summary>
 /// The result bitmap is disposed right after conversion, because Source decodes it fully into a
 /// separate image. Cancellation is swallowed so closing mid-run shows nothing, while any other
 /// failure shows its message and leaves apply disabled.
 /// </summary>
 private async void LoadPreview(object sender,RoutedEventArgs e){try{using(var result=await (running=Task.Run(()=>ImageProcessor.Apply(source,options,cancellation.Token)))){after.Source=Source(result);}state.Visibility=Visibility.Collapsed;apply.IsEnabled=true;}catch(OperationCanceledException){}catch(Exception ex){state.Text=L.T("error")+Environment.NewLine+ex.Message;}}
 /// <summary>
 /// For a 3600×2400 scan and a limit of 1800, h = round(2400 × 0.5) = 1200. Max(1, …) keeps very
 /// wide, thin images at least one pixel high, and narrower inputs are still copied so the dialog
 /// owns its bitmap.
 /// </summary>
 private static SysDrawing.Bitmap Downsample(SysDrawing.Bitmap input,int maximumWidth){if(input.Width<=maximumWidth)return new SysDrawing.Bitmap(input);var h=Math.Max(1,(int)Math.Round(input.Height*((double)maximumWidth/input.Width)));return new SysDrawing.Bitmap(input,maximumWidth,h);}
 private static DockPanel Pane(string title,UIElement content){var p=new DockPanel{Margin=new Thickness(7)};var label=new TextBlock{Text=title,FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)};DockPanel.SetDock(label,Dock.Top);p.Children.Add(label);p.Children.Add(content);return p;}
 /// <summary>
 /// The label also becomes the automation name, so screen readers announce the same text.
 /// </summary>
 private static Button Button(string text,bool primary){var b=new Button{Content=text,FontSize=16,MinHeight=46,MinWidth=130,Margin=new Thickness(8,0,0,0),Padding=new Thickness(16,7,16,7),Background=primary?new SolidColorBrush(Color.FromRgb(16,125,103)):Brushes.White,Foreground=primary?Brushes.White:Brushes.Black};AutomationProperties.SetName(b,text);return b;}
 /// <summary>
 /// OnLoad decodes the PNG during EndInit, so the stream can be disposed on return, and decoding is
 /// capped at 1800 pixels wide.
 /// </summary>
 private static BitmapSource Source(SysDrawing.Bitmap bitmap){using(var memory=new System.IO.MemoryStream()){bitmap.Save(memory,SysImaging.ImageFormat.Png);memory.Position=0;var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=Math.Min(1800,bitmap.Width);image.StreamSource=memory;image.EndInit();image.Freeze();return image;}}
}
}
