/*
 * Shrinks its child to fit the available area. The child is measured and arranged in that area
 * divided by a scale factor, then drawn through a ScaleTransform so it fills the area at reduced
 * size. The factor is capped at 1, so the child is never enlarged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace TordaLio;
public sealed class ScreenFitDecorator:Decorator{
readonly ScaleTransform scale=new();
public double DesignWidth{get;set;}=1900;public double DesignHeight{get;set;}=1040;public double AppliedScale{get;private set;}=1;
/// <summary>
/// Takes the smaller of the width and height ratios, capped at 1, with every value held to at least
/// 1. For example, 1280x720 against 1900x1040 gives min(0.674, 0.692)=0.674.
/// </summary>
public static double FitScale(Size available,double designWidth,double designHeight)=>Math.Min(1,Math.Min(Math.Max(1,available.Width)/Math.Max(1,designWidth),Math.Max(1,available.Height)/Math.Max(1,designHeight)));
protected override Size MeasureOverride(Size availableSize){
var available=new Size(double.IsFinite(availableSize.Width)?availableSize.Width:DesignWidth,
 double.IsFinite(availableSize.Height)?availableSize.Height:DesignHeight);
var effectiveScale=FitScale(available,DesignWidth,DesignHeight);Child?.Measure(new Size(Math.Max(1,available.Width)/effectiveScale,Math.Max(1,available.Height)/effectiveScale));
return available;}
protected override Size ArrangeOverride(Size finalSize){
AppliedScale=FitScale(finalSize,DesignWidth,DesignHeight);scale.ScaleX=scale.ScaleY=AppliedScale;
if(Child!=null){Child.RenderTransform=scale;Child.RenderTransformOrigin=new Point(0,0);Child.Arrange(new Rect(0,0,finalSize.Width/AppliedScale,finalSize.Height/AppliedScale));}
return finalSize;}
}
