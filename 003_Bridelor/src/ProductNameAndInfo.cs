/*
 * Fills the product-info panel. It sets the version line, adds a build line only when a build
 * version is non-blank, and loads both logos at native size. It then hides the plain product-name
 * text in favour of the name logo.
 */
using System.Windows.Controls;

namespace Bridelor
{
	/// <summary>
	/// Interaction logic for ProductNameAndInfo.xaml
	/// </summary>
	public partial class ProductNameAndInfo : UserControl
	{
		public ProductNameAndInfo()
		{
			InitializeComponent();
			
			ProductText.Text = "UnoControl";

			ReleaseText.Text = UILocalization.GetString("S.Version", false) + ": " + Globals.SoftwareVersionPlus;
			if (!string.IsNullOrWhiteSpace(Globals.BuildVersion))
			{
				BuildText.Text = UILocalization.GetString("S.Build", false) + ": " + Globals.BuildVersion;
				BuildText.Visibility = System.Windows.Visibility.Visible;
			}

			Utils.LoadImageNativeSize(Logo, "pack://application:,,,/Logo.png");
			Utils.LoadImageNativeSize(NameLogo, "pack://application:,,,/NameLogo.png");

			ProductText.Visibility = System.Windows.Visibility.Collapsed;
			NameLogo.Visibility = System.Windows.Visibility.Visible;
		}
	}
}
