/*
 * Border that paints an industrial riveted frame when the application resource CurrentTheme is
 * "Riveted". SetRivetedTheme swaps in frame padding and caps the size of a direct Image child,
 * saving the original values on first use so disabling can restore them. Each resize reapplies the
 * theme while it is active, and OnRender draws a skirt, an inner bezel and rivets behind the
 * content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace TordaLio;
public sealed class RivetedBorder:Border{
readonly Pen framePen=new(Freeze(new SolidColorBrush(Color.FromArgb(248,9,11,12))),4.5),innerPen=new(Freeze(new SolidColorBrush(Color.FromArgb(245,184,192,196))),2.2),bevelPen=new(Freeze(new SolidColorBrush(Color.FromArgb(245,35,40,43))),1.4);readonly LinearGradientBrush skirt=Freeze(new LinearGradientBrush(Color.FromRgb(206,212,215),Color.FromRgb(42,48,52),90));
readonly Brush rivetFill=Freeze(new RadialGradientBrush
{GradientOrigin=new Point(.26,.2),Center=new Point(.5,.5),RadiusX=.82,RadiusY=.82,GradientStops={new GradientStop(Color.FromRgb(255,255,255),0),new GradientStop(Color.FromRgb(214,220,223),.32),new GradientStop(Color.FromRgb(111,120,125),.68),new GradientStop(Color.FromRgb(34,39,42),1)}});
readonly Brush rivetShadow=Freeze(new SolidColorBrush(Color.FromArgb(210,0,0,0)));
readonly Pen rivetOutline=new(Freeze(new SolidColorBrush(Color.FromRgb(17,19,20))),2.2);
readonly Pen rivetRim=new(Freeze(new SolidColorBrush(Color.FromArgb(220,239,243,245))),1.1);
readonly Pen rivetSlot=new(Freeze(new SolidColorBrush(Color.FromRgb(25,28,30))),2.4);
readonly Pen rivetMarkPen=new(Freeze(new SolidColorBrush(Color.FromArgb(230,255,255,255))),1.25);readonly Brush rivetMarkBrush=Freeze(new SolidColorBrush(Color.FromArgb(180,255,255,255)));
/// <summary>
/// These are saved only on the first call through ??=, so later calls never overwrite the originals
/// with values already set for the frame.
/// </summary>
Thickness? originalPadding;Image directImage;
double? originalImageMaxWidth,originalImageMaxHeight;
static T Freeze<T>(T freezable)where T:Freezable{freezable.Freeze();return freezable;}
public void SetRivetedTheme(bool enabled){
originalPadding??=Padding;var p=originalPadding.Value;
// A border not yet laid out has ActualHeight 0 and is never compact. Padding is then 18 on each
// side, except that compact keeps 14 on top and the original bottom, and otherwise the bottom is
// at least 18.
bool compact=ActualHeight>0&&ActualHeight<300;
Thickness riveted=enabled?new Thickness(18,compact?14:18,18,compact?p.Bottom:Math.Max(18,p.Bottom)):p;
// The caps leave room for the frame: a 400x250 border is compact and gives 360 by 218, never below
// 80 by 60. Before layout, 220 by 110 are used.
if(enabled&&Child is Image childImage){directImage??=childImage;originalImageMaxWidth??=childImage.MaxWidth;originalImageMaxHeight??=childImage.MaxHeight;childImage.MaxWidth=Math.Max(80,ActualWidth>0?ActualWidth-40:220);childImage.MaxHeight=Math.Max(60,ActualHeight>0?ActualHeight-(compact?32:40):110);}
else if(!enabled&&directImage!=null){directImage.MaxWidth=originalImageMaxWidth??double.PositiveInfinity;directImage.MaxHeight=originalImageMaxHeight??double.PositiveInfinity;}
if(Padding!=riveted){Padding=riveted;InvalidateMeasure();}
InvalidateVisual();}
/// <summary>
/// Runs on each resize because the compact choice and the image caps depend on the current actual
/// size.
/// </summary>
protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo){base.OnRenderSizeChanged(sizeInfo);if(Application.Current?.Resources["CurrentTheme"] is string theme&&theme=="Riveted")SetRivetedTheme(true);}
protected override void OnRender(DrawingContext dc) {
 base.OnRender(dc);
 if((Application.Current?.Resources["CurrentTheme"] as string)!="Riveted"||ActualWidth<90||ActualHeight<54)return;
 // A solid mounting skirt makes the square frame and rivets read as one
 // industrial object, rather than relying solely on theme colours.
 dc.DrawRoundedRectangle(skirt,framePen,new Rect(2,2,ActualWidth-4,ActualHeight-4),12,12);
 // Inner bezel around the interior panel.
 Brush panel=Application.Current.Resources["PanelBrush"] as Brush??Background;
 // Uses the border's own Background when PanelBrush is absent or is not a Brush.
 dc.DrawRoundedRectangle(panel,innerPen,new Rect(18,18,ActualWidth-36,ActualHeight-36),8,8);
 dc.DrawRoundedRectangle(null,bevelPen,new Rect(20,20,ActualWidth-40,ActualHeight-40),7,7);
 const double spacing=106;
 // Rivets sit every 106 units. Top and bottom rows start at x=10, so a 400-wide border gets rivets
 // at 10, 116, 222 and 328. Side columns start at y=46 and stop 38 short of the bottom, leaving
 // the corners to the rows.
 for(double x=10;x<ActualWidth-8;x+=spacing){DrawRivet(dc,new Point(x,9));DrawRivet(dc,new Point(x,ActualHeight-9));}
 for(double y=46;y<ActualHeight-38;y+=spacing){DrawRivet(dc,new Point(9,y));DrawRivet(dc,new Point(ActualWidth-9,y));}}
void DrawRivet(DrawingContext dc,Point center,double radius=6){
 // Metallic body: pale upper-left highlight, grey core, dark lower-right rim.
 dc.DrawEllipse(rivetShadow,null,new Point(center.X+.2,center.Y+.25),radius+.05,radius+.05);
 dc.DrawEllipse(rivetFill,rivetOutline,center,radius,radius);dc.DrawEllipse(null,rivetRim,center,radius-2.2,radius-2.2);
 // A straight industrial screw slot reinforces the mechanical appearance.
 dc.DrawLine(rivetSlot,new Point(center.X-4.1,center.Y-3.1),new Point(center.X+4.1,center.Y+3.1));
 dc.DrawLine(rivetMarkPen,new Point(center.X-4.2,center.Y-4.4),new Point(center.X-2.5,center.Y-2.8));
 // A small glint completes the clearly embossed, 3-D appearance.
 dc.DrawEllipse(rivetMarkBrush,null,new Point(center.X-3.7,center.Y-4.1),1.4,.9);
}
}
