/*
 * Code-behind for a logo control that only loads its markup.
 */
using System.Windows.Controls;

namespace TordaLio;

public partial class BrandLogo : UserControl
{
    public BrandLogo() => InitializeComponent();
}
