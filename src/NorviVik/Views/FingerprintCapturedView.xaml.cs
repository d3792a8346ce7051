/*
 * Shows the fingerprint-captured screen: the constructor loads the header logo and subscribes to
 * language changes, which refill the screen's two text blocks from the language lookup.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace NorviVik.Views;

public partial class FingerprintCapturedView : UserControl
{
    public FingerprintCapturedView()
    {
        // This must run first because it creates HeaderLogoImage and the text blocks that the
        // later calls set.
        InitializeComponent();
        LoadCompanyLogo();

        // Apply translations when the language changes
        NorviVik.Services.LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        FingerprintCapturedText.Text = NorviVik.Services.LanguageService.Get("FingerprintCaptured");
        ProceedingToAuthText.Text = NorviVik.Services.LanguageService.Get("ProceedingToAuthenticate");
    }

    private void LoadCompanyLogo()
    {
        try
        {
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AldeRo-icon.ico");
            // An icon file beside the executable takes precedence; otherwise the icon is loaded
            // from the application's embedded resources through a pack URI.
            if (File.Exists(iconPath))
            {
                HeaderLogoImage.Source = new BitmapImage(new Uri(iconPath, UriKind.Absolute));
            }
            else
            {
                HeaderLogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/AldeRo-icon.ico", UriKind.Absolute));
            }
        }
        catch
        {
            // If logo fails to load, just leave it empty
        }
    }
}
