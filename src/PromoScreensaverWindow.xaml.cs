/*
 * Full-window promo slideshow. The constructor gathers jpg, jpeg, png and bmp files from a
 * Promotions folder under IntegrationPaths.Root, creating the folder if needed, and shows the
 * first slide. A ten-second timer then advances _slideIndex and redraws. Any key, mouse movement
 * or touch stops the timer and closes the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace TordaLio;
public partial class PromoScreensaverWindow : Window {
 private readonly DispatcherTimer _slideTimer=new();private readonly string[] _headlines={"WELCOME TO KARAOKE NIGHT","YOUR TURN TO SHINE","REQUEST A SONG"},_subtitles={"Pick a song. Join the rotation.","Choose your favorite and let the host know.","Search the song catalog or ask the host."};private readonly string[] _promotionImages;private int _slideIndex;
 public PromoScreensaverWindow(){InitializeComponent();var promotionDirectory=Path.Combine(IntegrationPaths.Root,"TordaLio","Promotions");Directory.CreateDirectory(promotionDirectory);_promotionImages=Directory.EnumerateFiles(promotionDirectory).Where(path=>new[]{".jpg",".jpeg",".png",".bmp"}.Contains(Path.GetExtension(path),StringComparer.OrdinalIgnoreCase)).OrderBy(path=>path,StringComparer.OrdinalIgnoreCase).ToArray();ShowSlide();_slideTimer.Interval=TimeSpan.FromSeconds(10);_slideTimer.Tick+=(_,_)=>{_slideIndex++;ShowSlide();};_slideTimer.Start();}
 /// <summary>
 /// When images exist, even indices show an image and odd indices show a headline pair, so each
 /// gets half the rotation. With 3 images, index 4 shows image (4/2)%3=2 and index 5 shows headline
 /// (5/2)%3=2. Without images, every index is a headline.
 /// </summary>
 private void ShowSlide(){int imageCount=_promotionImages.Length;if(imageCount>0&&_slideIndex%2==0){int imageIndex=(_slideIndex/2)%imageCount;PromotionImage.Source=new BitmapImage(new Uri(_promotionImages[imageIndex]));PromotionImage.Visibility=Visibility.Visible;PromotionTitle.Visibility=Visibility.Collapsed;PromotionSubtitle.Visibility=Visibility.Collapsed;return;}int i=(_slideIndex/(imageCount>0?2:1))%_headlines.Length;PromotionImage.Visibility=Visibility.Collapsed;PromotionTitle.Text=_headlines[i];PromotionSubtitle.Text=_subtitles[i];PromotionTitle.Visibility=Visibility.Visible;PromotionSubtitle.Visibility=Visibility.Visible;}
 private void Dismiss(object sender,RoutedEventArgs e){_slideTimer.Stop();Close();}
}
