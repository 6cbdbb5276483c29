/*
 * Restyles the whole application by overwriting named brushes and values in the application-wide
 * resource dictionary, so every control bound to those keys picks up the new look. ApplyTheme
 * picks a palette by case-insensitive name and writes CurrentTheme. Each branch then rebuilds the
 * history and singer area brushes, recolours the sync status text and walks the visual tree to
 * switch riveted borders. Those last two steps read CurrentTheme back from the resources, so it
 * must be written first. The rest of the file fills the now-playing area from the selected
 * singer's next song, with its key change and tempo clamped to fixed ranges, unless the stage
 * window is already playing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TordaLio;

public partial class MainWindow
{
    /// <summary>
    /// Branches are tested in order and each returns after applying its own palette. A name
    /// matching none of Metal, Riveted, Pink, Red, Fire, the seasonal set or Military falls through
    /// to the final block. Logo, emblem visibility, star brush and font weight are set before any
    /// branch, so they apply to every theme. A null theme throws at the first Equals call.
    /// </summary>
    private void ApplyTheme(string theme)
    {
        // Hex strings are parsed as ARGB, so the first pair is alpha: values starting E6 or F0
        // give partly see-through panels.
        Brush BrushFrom(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // An angle of 90 degrees runs the gradient from top to bottom, so the first colour is the
        // top edge and the second the bottom.
        Brush Gradient(string top, string bottom) => new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), 90);
        var resources = Application.Current.Resources;
        // Only Christmas, Thanksgiving and Fourth of July get their own logo; every other theme
        // shows the default sticker.
        string sticker=theme.Equals("Christmas",StringComparison.OrdinalIgnoreCase)?"ChristmasHosterPlusLogo.png":theme.Equals("Thanksgiving",StringComparison.OrdinalIgnoreCase)?"ThanksgivingHosterPlusLogo.png":theme.Equals("Fourth of July",StringComparison.OrdinalIgnoreCase)?"FourthOfJulyHosterPlusLogo.png":"TordaLioSticker.png";
        // OnLoad reads the whole image during EndInit, and Freeze makes the bitmap read-only so it
        // can be shared without change tracking.
        var stickerImage=new BitmapImage();stickerImage.BeginInit();stickerImage.UriSource=new Uri($"pack://application:,,,/Assets/{sticker}",UriKind.Absolute);stickerImage.CacheOption=BitmapCacheOption.OnLoad;stickerImage.EndInit();stickerImage.Freeze();
        BrandSticker.Source=stickerImage;
        // Emblems are shown for Military and collapsed for every other theme.
        var emblemVisibility=theme.Equals("Military",StringComparison.OrdinalIgnoreCase)?Visibility.Visible:Visibility.Collapsed;
        MilitaryLeftEmblems.Visibility=emblemVisibility;MilitaryRightEmblems.Visibility=emblemVisibility;
        // Reset on every call so the star stays hidden unless the Military branch below sets it
        // back to white.
        resources["MilitaryStarBrush"]=Brushes.Transparent;
        // Pink, Red and Fire use bold text; all other themes use semi-bold.
        resources["ThemeFontWeight"]=theme.Equals("Pink",StringComparison.OrdinalIgnoreCase)||theme.Equals("Red",StringComparison.OrdinalIgnoreCase)||theme.Equals("Fire",StringComparison.OrdinalIgnoreCase)?FontWeights.Bold:FontWeights.SemiBold;
        // Without military, it copies from keys the current branch has just written, such as
        // PanelBrush and TextBrush, so it must run after the palette is applied; each branch calls
        // it near its end. With military, the singer and history areas get fixed colours instead.
        void SetHistorySingerAreaColors(bool military)
        {
            resources["HistorySingerPanelBrush"]=military?BrushFrom("#FFD2AA28"):resources["PanelBrush"];
            resources["HistorySingerListBrush"]=military?BrushFrom("#FFD2AA28"):resources["SongListBrush"];
            resources["HistorySingerListTextBrush"]=military?BrushFrom("#FF10140C"):resources["SongListTextBrush"];
            resources["HistorySingerSearchBrush"]=military?BrushFrom("#FFD2AA28"):resources["SearchFieldBrush"];
            resources["HistorySingerTextBrush"]=military?BrushFrom("#FF10140C"):resources["TextBrush"];
            resources["HistorySingerMutedTextBrush"]=military?BrushFrom("#FF10140C"):resources["MutedBrush"];
            // Set in both modes, so after this call the history grid text matches whatever
            // YellowBrush now holds.
            resources["HistoryGridTextBrush"]=resources["YellowBrush"];
        }
        if(theme.Equals("Metal",StringComparison.OrdinalIgnoreCase)||theme.Equals("Riveted",StringComparison.OrdinalIgnoreCase))
        {
            // Metal and Riveted share one stored set of resources. Applying it first lets the
            // Riveted block below override just the border, hover and pressed brushes.
            foreach(var metalResource in _metalThemeResources)resources[metalResource.Key]=metalResource.Value;
            // Button text takes whatever brush is now stored under TextBrush.
            resources["ButtonTextBrush"]=resources["TextBrush"];
            resources["CurrentTheme"]=theme;
            if(theme.Equals("Riveted",StringComparison.OrdinalIgnoreCase))
            {
                resources["BorderBrush"]=Gradient("#FFF2F4F5","#FF51595E");
                resources["ButtonHoverBrush"]=BrushFrom("#FF40464A");
                resources["ButtonPressedBrush"]=BrushFrom("#FF760A18");
            }
            // RefreshRivetedBorders turns rivets on only when CurrentTheme is Riveted, so choosing
            // Metal switches them off.
            SetHistorySingerAreaColors(false);RefreshShowStatusColor();RefreshRivetedBorders(this);
            return;
        }
        if(theme.Equals("Pink",StringComparison.OrdinalIgnoreCase))
        { resources["CurrentTheme"]=theme;resources["BgBrush"]=Gradient("#FFFFE5F0","#FFFFB9D7");resources["PanelBrush"]=Gradient("#FFFFFFFF","#FFFFE8F2");resources["Panel2Brush"]=Gradient("#FFFFD0E4","#FFFFA9CD");resources["BorderBrush"]=Gradient("#FFFFFFFF","#FFE65396");
          // Each table entry is rebuilt as a new SolidColorBrush, replacing any gradient or image
          // brush a previous theme left under the same key.
          foreach(var pair in new Dictionary<string,string>{["TextBrush"]="#FF000000",["MutedBrush"]="#FF000000",["YellowBrush"]="#FF000000",["GreenBrush"]="#FF000000",["BlueBrush"]="#FF000000",["AccentBrush"]="#FFEC4C9B",["RedBrush"]="#FFD52F72",["SongListBrush"]="#FFFFFFFF",["SongListTextBrush"]="#FF000000",["SearchFieldBrush"]="#FFFFFFFF",["SearchPanelBrush"]="#FFFFF7FB",["ListBorderBrush"]="#FFE3A2BF",["ListHoverBrush"]="#FFFFC8DF",["ListSelectedBrush"]="#FFC72D73",["ListSelectedTextBrush"]="#FFFFFFFF",["ListHoverTextBrush"]="#FF000000",["ButtonTopBrush"]="#FFFFC4DE",["ButtonBottomBrush"]="#FFEA5799",["ButtonHoverBrush"]="#FFFFA9CE",["ButtonPressedBrush"]="#FFD9347C",["HistoryAlternateBrush"]="#FFFFE9F2",["HistoryGridBrush"]="#FFFFF7FB",["HistoryGridLineBrush"]="#FFE3A2BF"})resources[pair.Key]=BrushFrom(pair.Value);
          // Because CurrentTheme is Pink, RefreshShowStatusColor ties the status text to TextBrush
          // whatever its wording.
          resources["ButtonTextBrush"]=BrushFrom("#FF000000");SetHistorySingerAreaColors(false);RefreshShowStatusColor();RefreshRivetedBorders(this);return;
        }
        if(theme.Equals("Red",StringComparison.OrdinalIgnoreCase))
        { resources["CurrentTheme"]=theme;resources["BgBrush"]=Gradient("#FF292C31","#FF0D0F12");resources["PanelBrush"]=Gradient("#FF555B61","#FF24272B");resources["Panel2Brush"]=Gradient("#FF737A80","#FF292D32");resources["BorderBrush"]=Gradient("#FFFFF6F6","#FFB80D1B");
          foreach(var pair in new Dictionary<string,string>{["TextBrush"]="#FFFFFFFF",["MutedBrush"]="#FFE0E3E6",["YellowBrush"]="#FFFF4855",["GreenBrush"]="#FF70E0A5",["BlueBrush"]="#FFE3E8EE",["AccentBrush"]="#FFFF1D32",["RedBrush"]="#FFF20E24",["SongListBrush"]="#FFFF3342",["SongListTextBrush"]="#FF101114",["SearchFieldBrush"]="#FF191B1F",["SearchPanelBrush"]="#FF17191C",["ListBorderBrush"]="#FF6B7177",["ListHoverBrush"]="#FF3C4147",["ListSelectedBrush"]="#FFE20A22",["ListSelectedTextBrush"]="#FFFFFFFF",["ListHoverTextBrush"]="#FFFFFFFF",["ButtonTopBrush"]="#FFFF4A56",["ButtonBottomBrush"]="#FFBF0017",["ButtonHoverBrush"]="#FF6A2027",["ButtonPressedBrush"]="#FF870012",["HistoryAlternateBrush"]="#FF303338",["HistoryGridBrush"]="#FF191B1F",["HistoryGridLineBrush"]="#FF555B61"})resources[pair.Key]=BrushFrom(pair.Value);
          resources["ButtonTextBrush"]=BrushFrom("#FFFFFFFF");SetHistorySingerAreaColors(false);RefreshShowStatusColor();RefreshRivetedBorders(this);return;
        }
        // The background is an image rather than a gradient. UniformToFill scales it to cover the
        // window, cropping evenly around the centre, and the panel gradients use E6 and F0 alpha
        // so the image shows through.
        if(theme.Equals("Fire",StringComparison.OrdinalIgnoreCase))
        { resources["CurrentTheme"]=theme;var image=new BitmapImage();image.BeginInit();image.UriSource=new Uri("pack://application:,,,/Assets/FireThemeBackground.png",UriKind.Absolute);image.CacheOption=BitmapCacheOption.OnLoad;image.EndInit();image.Freeze();var brush=new ImageBrush(image){Stretch=Stretch.UniformToFill,TileMode=TileMode.None,AlignmentX=AlignmentX.Center,AlignmentY=AlignmentY.Center};brush.Freeze();resources["BgBrush"]=brush;resources["PanelBrush"]=Gradient("#E630231F","#E6101216");resources["Panel2Brush"]=Gradient("#F05A392C","#F01D1A19");resources["BorderBrush"]=Gradient("#FFFFE7B0","#FFFF4B19");
          foreach(var pair in new Dictionary<string,string>{["TextBrush"]="#FFFFF8EF",["MutedBrush"]="#FFFFD6B0",["YellowBrush"]="#FFFFD83D",["GreenBrush"]="#FF7FE6A2",["BlueBrush"]="#FF74D8FF",["AccentBrush"]="#FFFF4A18",["RedBrush"]="#FFFF2C1A",["SongListBrush"]="#FFFFA52C",["SongListTextBrush"]="#FF17110D",["SearchFieldBrush"]="#FF18191B",["SearchPanelBrush"]="#F0141211",["ListBorderBrush"]="#FF94513A",["ListHoverBrush"]="#FF43251D",["ListSelectedBrush"]="#FFB92B13",["ListSelectedTextBrush"]="#FFFFFFFF",["ListHoverTextBrush"]="#FFFFE2B5",["ButtonTopBrush"]="#FFFF792B",["ButtonBottomBrush"]="#FFB91418",["ButtonHoverBrush"]="#FF82361F",["ButtonPressedBrush"]="#FF77100F",["HistoryAlternateBrush"]="#FF38231D",["HistoryGridBrush"]="#FF191413",["HistoryGridLineBrush"]="#FF70412F"})resources[pair.Key]=BrushFrom(pair.Value);
          // The table above set SongListBrush to a solid colour, which this line replaces with a
          // gradient. The order matters: running the table afterwards would undo it.
          resources["ButtonTextBrush"]=BrushFrom("#FFFFF8EF");resources["SongListBrush"]=Gradient("#FFFFD34E","#FFFF7523");SetHistorySingerAreaColors(false);RefreshShowStatusColor();RefreshRivetedBorders(this);return;
        }
        // IsSeasonalTheme decides entry. Inside, any name other than Christmas or Thanksgiving
        // takes the third set of colours, so every other theme it accepts looks like Fourth of
        // July.
        if(IsSeasonalTheme(theme))
        {
            resources["CurrentTheme"]=theme;
            resources["BgBrush"]=theme.Equals("Christmas",StringComparison.OrdinalIgnoreCase)?Gradient("#FF173B28","#FF0A2016"):theme.Equals("Thanksgiving",StringComparison.OrdinalIgnoreCase)?Gradient("#FF53331E","#FF24160E"):Gradient("#FF102F55","#FF07182D");
            // The palette is chosen by the same three-way test as the background.
            var p=theme.Equals("Christmas",StringComparison.OrdinalIgnoreCase)?new Dictionary<string,string>{["TextBrush"]="#FFFFF8F2",["MutedBrush"]="#FFE8D9D1",["YellowBrush"]="#FFFFD76A",["GreenBrush"]="#FF8FE0A0",["BlueBrush"]="#FFB8DFFF",["AccentBrush"]="#FFC41F38",["RedBrush"]="#FFDA253B",["SongListBrush"]="#FFFFE7B2",["SongListTextBrush"]="#FF1E241E",["SearchFieldBrush"]="#FF101B16",["SearchPanelBrush"]="#E6101713",["ListBorderBrush"]="#FF49634F",["ListHoverBrush"]="#FF304C39",["ListSelectedBrush"]="#FFB91D32",["ListSelectedTextBrush"]="#FFFFFFFF",["ListHoverTextBrush"]="#FFFFFFFF",["ButtonTopBrush"]="#FFD83448",["ButtonBottomBrush"]="#FF7C1021",["ButtonHoverBrush"]="#FF8E2632",["ButtonPressedBrush"]="#FF5F0D1A",["HistoryAlternateBrush"]="#FF283A2E",["HistoryGridBrush"]="#FF151C18",["HistoryGridLineBrush"]="#FF4B6652"}
                :theme.Equals("Thanksgiving",StringComparison.OrdinalIgnoreCase)?new Dictionary<string,string>{["TextBrush"]="#FFFFF5E7",["MutedBrush"]="#FFE9D1B0",["YellowBrush"]="#FFFFD45A",["GreenBrush"]="#FFB4CF78",["BlueBrush"]="#FFFFD4A0",["AccentBrush"]="#FFE87519",["RedBrush"]="#FFC94224",["SongListBrush"]="#FFFFD47A",["SongListTextBrush"]="#FF26170D",["SearchFieldBrush"]="#FF20140E",["SearchPanelBrush"]="#E51B110B",["ListBorderBrush"]="#FF80502E",["ListHoverBrush"]="#FF51331F",["ListSelectedBrush"]="#FFC45518",["ListSelectedTextBrush"]="#FFFFFFFF",["ListHoverTextBrush"]="#FFFFF2DB",["ButtonTopBrush"]="#FFF08A26",["ButtonBottomBrush"]="#FF9D3518",["ButtonHoverBrush"]="#FF8D4A20",["ButtonPressedBrush"]="#FF61240F",["HistoryAlternateBrush"]="#FF48301E",["HistoryGridBrush"]="#FF21150E",["HistoryGridLineBrush"]="#FF76502F"}
                :new Dictionary<string,string>{["TextBrush"]="#FFFFFFFF",["MutedBrush"]="#FFD7E6FF",["YellowBrush"]="#FFFFFFFF",["GreenBrush"]="#FF94E0BC",["BlueBrush"]="#FF8BC8FF",["AccentBrush"]="#FFEF3340",["RedBrush"]="#FFFF3545",["SongListBrush"]="#FFFFFFFF",["SongListTextBrush"]="#FF141A25",["SearchFieldBrush"]="#FF0A1A34",["SearchPanelBrush"]="#E6081428",["ListBorderBrush"]="#FF315A8D",["ListHoverBrush"]="#FF203E68",["ListSelectedBrush"]="#FFDA2435",["ListSelectedTextBrush"]="#FFFFFFFF",["ListHoverTextBrush"]="#FFFFFFFF",["ButtonTopBrush"]="#FFFF4955",["ButtonBottomBrush"]="#FF9F1427",["ButtonHoverBrush"]="#FF274F86",["ButtonPressedBrush"]="#FF801021",["HistoryAlternateBrush"]="#FFF3F6FA",["HistoryGridBrush"]="#FFFFFFFF",["HistoryGridLineBrush"]="#FF9EB7D2"};
            resources["PanelBrush"]=theme.Equals("Thanksgiving",StringComparison.OrdinalIgnoreCase)?Gradient("#F05A3A24","#F027190F"):theme.Equals("Christmas",StringComparison.OrdinalIgnoreCase)?Gradient("#F02A5038","#F0122419"):Gradient("#F02A4E78","#F0102038");
            resources["Panel2Brush"]=theme.Equals("Christmas",StringComparison.OrdinalIgnoreCase)?Gradient("#F03F5B42","#F0142018"):theme.Equals("Thanksgiving",StringComparison.OrdinalIgnoreCase)?Gradient("#F0804A1E","#F02D1A10"):Gradient("#F02F5480","#F011213A");
            resources["BorderBrush"]=theme.Equals("Thanksgiving",StringComparison.OrdinalIgnoreCase)?Gradient("#FFFFE0A0","#FFB94B1A"):theme.Equals("Christmas",StringComparison.OrdinalIgnoreCase)?Gradient("#FFFFE5BE","#FFC2253D"):Gradient("#FFFFFFFF","#FFDC293B");
            foreach(var pair in p)resources[pair.Key]=BrushFrom(pair.Value);
            // The grid text is set after SetHistorySingerAreaColors, which would copy YellowBrush over it.
            resources["ButtonTextBrush"]=BrushFrom("#FFFFFFFF");SetHistorySingerAreaColors(false);resources["HistoryGridTextBrush"]=theme.Equals("Fourth of July",StringComparison.OrdinalIgnoreCase)?BrushFrom("#FF102C50"):BrushFrom("#FFFFE5BE");RefreshShowStatusColor();RefreshRivetedBorders(this);return;
        }
        if(theme.Equals("Military",StringComparison.OrdinalIgnoreCase))
        { resources["CurrentTheme"]=theme;resources["MilitaryStarBrush"]=Brushes.White;resources["BgBrush"]=Gradient("#FF20291D","#FF090D09");resources["PanelBrush"]=CreateMilitaryPanelBrush();resources["Panel2Brush"]=Gradient("#FF718A4D","#FF2E4227");resources["BorderBrush"]=Gradient("#FFFFFFFF","#FFE0AD18");
          foreach(var pair in new Dictionary<string,string>{["TextBrush"]="#FFFFFFFF",["MutedBrush"]="#FFE3E8DE",["YellowBrush"]="#FFFFD21F",["GreenBrush"]="#FFC6EE79",["BlueBrush"]="#FFD5E5D0",["AccentBrush"]="#FFFFC400",["RedBrush"]="#FFC94C38",["SongListBrush"]="#FF718C49",["SongListTextBrush"]="#FF10150D",["SearchFieldBrush"]="#FF101610",["SearchPanelBrush"]="#FF101610",["ListBorderBrush"]="#FFE7C34E",["ListHoverBrush"]="#FF617C42",["ListSelectedBrush"]="#FFFFCF24",["ListSelectedTextBrush"]="#FF10140C",["ListHoverTextBrush"]="#FFFFFFFF",["ButtonTopBrush"]="#FF819A57",["ButtonBottomBrush"]="#FF35492D",["ButtonHoverBrush"]="#FFD2AA28",["ButtonPressedBrush"]="#FF111710",["HistoryAlternateBrush"]="#FF394B32",["HistoryGridBrush"]="#FF1A2319",["HistoryGridLineBrush"]="#FF9DB77C"})resources[pair.Key]=BrushFrom(pair.Value);
          // SetHistorySingerAreaColors(true) switches the singer and history areas to their fixed
          // military colours rather than copying the panel brushes.
          resources["ButtonTextBrush"]=BrushFrom("#FF10150D");SetHistorySingerAreaColors(true);RefreshShowStatusColor();RefreshRivetedBorders(this);return;
        }
        // Reached by Purple and by any name no branch above matched: purple selects one colour of
        // each pair, and every other name gets the other set.
        bool purple=theme.Equals("Purple",StringComparison.OrdinalIgnoreCase);
        resources["CurrentTheme"]=theme;resources["BgBrush"]=Gradient(purple?"#FF291927":"#FF071A34",purple?"#FF58314B":"#FF174777");resources["PanelBrush"]=Gradient(purple?"#FF43283D":"#FF123761",purple?"#FF211522":"#FF071A31");resources["Panel2Brush"]=Gradient(purple?"#FF81546E":"#FF316EA6",purple?"#FF301D32":"#FF102B48");resources["BorderBrush"]=Gradient(purple?"#FFF0C6DD":"#FFBDD9F2",purple?"#FF79506D":"#FF4776A4");
        var values=!purple?new Dictionary<string,string>{["TextBrush"]="#FFF5FAFF",["MutedBrush"]="#FFB9D2EA",["YellowBrush"]="#FFFFD84A",["GreenBrush"]="#FF67E5B1",["BlueBrush"]="#FF84CBFF",["AccentBrush"]="#FFD92845",["RedBrush"]="#FFD92845",["SongListBrush"]="#FFFFDA56",["SongListTextBrush"]="#FF13263A",["SearchFieldBrush"]="#FF082A53",["SearchPanelBrush"]="#FF061728",["ListBorderBrush"]="#FF315B87",["ListHoverBrush"]="#FF204D7A",["ListSelectedBrush"]="#FFD92845",["ListSelectedTextBrush"]="#FFFFFFFF",["ListHoverTextBrush"]="#FFFFF7CF",["ButtonTopBrush"]="#FFFF637A",["ButtonBottomBrush"]="#FF9D1833",["ButtonHoverBrush"]="#FF1D5AA6",["ButtonPressedBrush"]="#FFA91124",["HistoryAlternateBrush"]="#FF123B76",["HistoryGridBrush"]="#FF082552",["HistoryGridLineBrush"]="#FF315B8A"}
            :new Dictionary<string,string>{["TextBrush"]="#FFFFF5FA",["MutedBrush"]="#FFE9C4D8",["YellowBrush"]="#FFFFB6DD",["GreenBrush"]="#FF93E8CF",["BlueBrush"]="#FFFFC7E8",["AccentBrush"]="#FFE63D91",["RedBrush"]="#FFE63D91",["SongListBrush"]="#FFFFE3F1",["SongListTextBrush"]="#FF42223A",["SearchFieldBrush"]="#FF3A1B38",["SearchPanelBrush"]="#FF1D131F",["ListBorderBrush"]="#FF60445B",["ListHoverBrush"]="#FF6B3B61",["ListSelectedBrush"]="#FFC92F79",["ListSelectedTextBrush"]="#FFFFFFFF",["ListHoverTextBrush"]="#FFFFF0F7",["ButtonTopBrush"]="#FFFF8FC6",["ButtonBottomBrush"]="#FF98265F",["ButtonHoverBrush"]="#FF794664",["ButtonPressedBrush"]="#FF772048",["HistoryAlternateBrush"]="#FF3B2440",["HistoryGridBrush"]="#FF2A1829",["HistoryGridLineBrush"]="#FF614062"};
        foreach(var pair in values)resources[pair.Key]=BrushFrom(pair.Value);resources["ButtonTextBrush"]=BrushFrom(purple?"#FFFFF5FA":"#FFF5FAFF");SetHistorySingerAreaColors(false);RefreshShowStatusColor();RefreshRivetedBorders(this);
    }

    /// <summary>
    /// Built from RGB bytes at full opacity with the same top-to-bottom direction as Gradient, then
    /// frozen so the shared resource is read-only.
    /// </summary>
    private static Brush CreateMilitaryPanelBrush()
    {
        var brush=new LinearGradientBrush(Color.FromRgb(54,72,40),Color.FromRgb(24,36,23),90);
        brush.Freeze();return brush;
    }

    /// <summary>
    /// SetResourceReference makes the text follow later changes to TextBrush or GreenBrush, whereas
    /// assigning Foreground fixes a colour that later theme switches leave alone. Texts are matched
    /// exactly, so any other wording, including a change of case, falls to LightSkyBlue.
    /// </summary>
    private void RefreshShowStatusColor()
    {
        if(string.Equals(Application.Current.Resources["CurrentTheme"] as string,"Pink",StringComparison.OrdinalIgnoreCase)){ShowStatusText.SetResourceReference(TextBlock.ForegroundProperty,"TextBrush");return;}
        if(ShowStatusText.Text=="SYNCING...")ShowStatusText.Foreground=Brushes.Gold;
        else if(ShowStatusText.Text=="SYNC FAILED")ShowStatusText.Foreground=Brushes.Red;
        else if(ShowStatusText.Text=="READY")ShowStatusText.SetResourceReference(TextBlock.ForegroundProperty,"GreenBrush");
        else ShowStatusText.Foreground=Brushes.LightSkyBlue;
    }

    /// <summary>
    /// Depth-first walk over visual children only, so elements not yet in the visual tree get no
    /// update until the next call. CurrentTheme is re-read at each RivetedBorder found.
    /// </summary>
    private static void RefreshRivetedBorders(DependencyObject root)
    {
        if(root is RivetedBorder rivetedBorder)rivetedBorder.SetRivetedTheme(string.Equals(Application.Current.Resources["CurrentTheme"] as string,"Riveted",StringComparison.OrdinalIgnoreCase));
        for(var i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);i++)RefreshRivetedBorders(System.Windows.Media.VisualTreeHelper.GetChild(root,i));
    }

    /// <summary>
    /// Stopping before starting makes the timer begin its interval again from now.
    /// </summary>
    private void ResetIdleTimer() { _idleTimer.Stop(); _idleTimer.Start(); }
    /// <summary>
    /// A null, empty or whitespace title shows the idle placeholders and ignores the artist; a real
    /// title with a null artist shows an empty artist line.
    /// </summary>
    private void SetNowPlaying(string? title, string? artist)
    {
        var hasSong = !string.IsNullOrWhiteSpace(title);
        NowPlayingTitleText.Text = hasSong ? title! : "NO SONG PLAYING";
        NowPlayingArtistText.Text = hasSong ? artist ?? string.Empty : "Ready for the next singer";
    }
    private SongAssignment? UpNextSong()
    {
        var song=SingerSongsList.SelectedItem as SongAssignment;
        // A selection without a file path falls back to the first song in the selected singer's
        // playlist that has one. If the singer has no playlist, the pathless selection stays and
        // is still shown; if no song in the playlist has a path, song becomes null.
        if(song==null||string.IsNullOrWhiteSpace(song.FilePath))
        {
            if(_singerPlaylists.TryGetValue(_selectedSinger,out var songs))song=songs.FirstOrDefault(item=>!string.IsNullOrWhiteSpace(item.FilePath));
        }
        return song;
    }
    private void RefreshQueuedTrackDisplay()
    {
        // Leaves the display alone while the stage window reports an active track. With no stage
        // window the comparison with true is false, so the refresh goes on.
        if(_stageWindow?.HasActiveTrack==true)return;
        var song=UpNextSong();
        // With no song the key is 0. Values outside -12 to 12 are clamped, so 15 becomes 12 and
        // shows "+12"; positive numbers get an explicit plus, negatives carry their own minus and
        // 0 shows plainly.
        _playerKeyChange=Math.Clamp(song?.KeyChange??0,-12,12);CurrentKeyText.Text=_playerKeyChange>0?$"+{_playerKeyChange}":_playerKeyChange.ToString();
        // Tempo percent is clamped to 80–120 and stored as a multiplier, so 115 becomes 1.15.
        // Since (1.15 − 1) × 100 can come out as 14.999…, Math.Round yields 15 and the three-part
        // format prints "+15%"; 80 prints "-20%", and 100, also the null default, prints "0%".
        _tempoMultiplier=Math.Clamp(song?.TempoPercent??100,80,120)/100.0;TempoValueText.Text=$"{Math.Round((_tempoMultiplier-1)*100):+0;-0;0}%";
        // Key and tempo are written before this return, so with no song they fall back to 0 and
        // 0%.
        if(song==null){SetNowPlaying(null,null);return;}
        // The artist line gets a prefix that marks the song as queued rather than playing.
        NowPlayingTitleText.Text=song.Title;NowPlayingArtistText.Text="UP NEXT • "+song.Artist;
    }
    /// <summary>
    /// Each change of selection in the singer's song list re-runs the refresh, subject to its
    /// active-track guard.
    /// </summary>
    private void SingerSongsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)=>RefreshQueuedTrackDisplay();
}
