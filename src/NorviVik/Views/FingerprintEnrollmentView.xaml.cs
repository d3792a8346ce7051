using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace NorviVik.Views;

/// <summary>
/// UserControl for providing scanning feedback during the 3-scan enrollment workflow.
/// Features fingerprint-specific instructions, 3/3 scan progress, quality scores,
/// and professional visual feedback indicators.
/// </summary>
public partial class FingerprintEnrollmentView : UserControl
{
    private Storyboard? _pulsingAnimation;

    /// <summary>
    /// Event raised notifying attract screen that user canceled enrollment.
    /// </summary>
    public event EventHandler? CancelRequested;

    /// <summary>
    /// Initializes a new instance of FingerprintEnrollmentView.
    /// </summary>
    public FingerprintEnrollmentView()
    {
        InitializeComponent();
        LoadCompanyLogo();
        LoadFingerprintIcon();
        NorviVik.Services.LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
        ApplyLanguage();

        // Start pulsing animation on load
        Loaded += OnViewLoaded;
    }

    private void ApplyLanguage()
    {
        AdminLabelText.Text = NorviVik.Services.LanguageService.Get("Administrator");
        ScanIndicatorLabel1.Text = NorviVik.Services.LanguageService.Get("ScanLabel1");
        ScanIndicatorLabel2.Text = NorviVik.Services.LanguageService.Get("ScanLabel2");
        ScanIndicatorLabel3.Text = NorviVik.Services.LanguageService.Get("ScanLabel3");
        ScanningStatusText.Text = NorviVik.Services.LanguageService.Get("Scanning");
        HoldSteadyText.Text = NorviVik.Services.LanguageService.Get("HoldFingerSteady");
        HardwareStatusLabel.Text = NorviVik.Services.LanguageService.Get("HardwareStatus");
        ConnectedStatusText.Text = NorviVik.Services.LanguageService.Get("Connected");

        // Find Cancel label within the button's template
        if (CancelButton.Template != null)
        {
            // The template is built only on first layout, so a view that is not shown yet has
            // no label to find without this.
            CancelButton.ApplyTemplate();
            var cancelLabel = CancelButton.Template.FindName("CancelLabelText", CancelButton) as TextBlock;
            if (cancelLabel != null)
                cancelLabel.Text = NorviVik.Services.LanguageService.Get("Cancel");
        }

        // Update dynamic texts if standard base strings were applied
        if (WaitingStatePanel.Visibility == Visibility.Visible)
        {
            StatusText.Text = NorviVik.Services.LanguageService.Get("WaitingForFinger");
            StatusSubText.Text = NorviVik.Services.LanguageService.Get("EnsureFingerFlat");
        }

        // Update scan title e.g. "Scan 1 of 3" -> "סריקה 1 פֿון 3"
        if (ScanTitleText.Text.Contains("of 3") || ScanTitleText.Text.Contains("פֿון 3"))
        {
            var parts = ScanCounterText.Text.Split('/');
            if (parts.Length > 0 && int.TryParse(parts[0].Trim(), out int scanNum))
            {
                ScanTitleText.Text = string.Format(NorviVik.Services.LanguageService.Get("ScanNof3"), scanNum);
            }
        }

        // Update instruction text
        var instr = InstructionText.Text;
        if (instr == "PLACE YOUR RIGHT INDEX FINGER" || instr == NorviVik.Services.LanguageService.Get("PlaceRightIndexFinger"))
            InstructionText.Text = NorviVik.Services.LanguageService.Get("PlaceRightIndexFinger");
        else if (instr == "LIFT AND REPLACE YOUR FINGER" || instr == NorviVik.Services.LanguageService.Get("LiftAndReplaceFingerShort"))
            InstructionText.Text = NorviVik.Services.LanguageService.Get("LiftAndReplaceFingerShort");

        if (CapturedStatePanel.Visibility == Visibility.Visible)
        {
            CapturedStatusText.Text = NorviVik.Services.LanguageService.Get("Captured");
        }
    }



    /// <summary>
    /// Loads the company logo image for the header.
    /// </summary>
    private void LoadCompanyLogo()
    {
        try
        {
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AldeRo-icon.ico");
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

    /// <summary>
    /// Loads the fingerprint icon image.
    /// </summary>
    private void LoadFingerprintIcon()
    {
        try
        {
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "google-material-design-fingerprint-icon.png");
            if (File.Exists(iconPath))
            {
                FingerprintIconImage.Source = new BitmapImage(new Uri(iconPath, UriKind.Absolute));
            }
            else
            {
                FingerprintIconImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/google-material-design-fingerprint-icon.png", UriKind.Absolute));
            }
        }
        catch
        {
            // If icon fails to load, just leave it empty
        }
    }

    /// <summary>
    /// Handles view loaded event to start animations.
    /// </summary>
    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        _pulsingAnimation = (Storyboard)FindResource("PulsingDotAnimation");
        _pulsingAnimation?.Begin();
    }

    /// <summary>
    /// Resets all state indicators to initial condition for a new enrollment session.
    /// </summary>
    public void ResetAllState()
    {
        ScanTitleText.Text = string.Format(NorviVik.Services.LanguageService.Get("ScanNof3"), 1);
        ScanCounterText.Text = "1/3";
        InstructionText.Text = NorviVik.Services.LanguageService.Get("PlaceRightIndexFinger");

        // Reset progress bar
        ProgressBarFill.Width = 0;
        AutomationProperties.SetName(ProgressBarFill, "Progress bar: 0 of 3 scans complete");

        // Reset scan indicators
        Scan1PendingIndicator.Visibility = Visibility.Visible;
        Scan1CompleteIndicator.Visibility = Visibility.Collapsed;
        Scan1QualityText.Visibility = Visibility.Collapsed;

        Scan2PendingIndicator.Visibility = Visibility.Visible;
        Scan2CompleteIndicator.Visibility = Visibility.Collapsed;
        Scan2QualityText.Visibility = Visibility.Collapsed;

        Scan3PendingIndicator.Visibility = Visibility.Visible;
        Scan3CompleteIndicator.Visibility = Visibility.Collapsed;
        Scan3QualityText.Visibility = Visibility.Collapsed;

        ShowWaitingState();
    }

    /// <summary>
    /// Prepares view for a specific scan number and displays instruction.
    /// </summary>
    /// <param name="scanNumber">The current scan number (1, 2, or 3).</param>
    public void PrepareForScan(int scanNumber)
    {
        scanNumber = Math.Clamp(scanNumber, 1, 3);

        ScanTitleText.Text = string.Format(NorviVik.Services.LanguageService.Get("ScanNof3"), scanNumber);
        ScanCounterText.Text = $"{scanNumber}/3";

        // Update instruction textbox according to user requirements:
        // Scan 1: "PLACE YOUR RIGHT INDEX FINGER"
        // Scan 2 & 3: "LIFT AND REPLACE YOUR FINGER"
        if (scanNumber == 1)
        {
            InstructionText.Text = NorviVik.Services.LanguageService.Get("PlaceRightIndexFinger");
        }
        else
        {
            InstructionText.Text = NorviVik.Services.LanguageService.Get("LiftAndReplaceFingerShort");
        }

        ShowWaitingState();

        AutomationProperties.SetName(this,
            $"Fingerprint Enrollment - Scan {scanNumber} of 3. " +
            (scanNumber == 1
                ? "Place your right index finger on the scanner."
                : "Lift and replace your finger on the scanner."));
    }

    /// <summary>
    /// Shows the waiting for finger state.
    /// </summary>
    public void ShowWaitingState()
    {
        WaitingStatePanel.Visibility = Visibility.Visible;
        ScanningStatePanel.Visibility = Visibility.Collapsed;
        CapturedStatePanel.Visibility = Visibility.Collapsed;

        StatusText.Text = NorviVik.Services.LanguageService.Get("WaitingForFinger");
        StatusSubText.Text = NorviVik.Services.LanguageService.Get("EnsureFingerFlat");
        _pulsingAnimation?.Begin();

        AutomationProperties.SetName(WaitingStatePanel,
            "Scanner status: Waiting for finger. Ensure your finger is flat on the scanner surface.");
    }

    /// <summary>
    /// Shows the scanning in progress state.
    /// </summary>
    public void ShowScanningState()
    {
        _pulsingAnimation?.Stop();
        WaitingStatePanel.Visibility = Visibility.Collapsed;
        ScanningStatePanel.Visibility = Visibility.Visible;
        CapturedStatePanel.Visibility = Visibility.Collapsed;

        AutomationProperties.SetName(ScanningStatePanel,
            "Scanning in progress. Hold your finger steady on the scanner.");
    }

    /// <summary>
    /// Shows the fingerprint captured state with optional quality information.
    /// Used briefly after a scan is complete before preparing for the next one.
    /// </summary>
    /// <param name="qualityScore">Fingerprint quality score (0-100). Pass 0 if quality is not applicable.</param>
    public void ShowCapturedState(int qualityScore)
    {
        qualityScore = Math.Clamp(qualityScore, 0, 100);

        WaitingStatePanel.Visibility = Visibility.Collapsed;
        ScanningStatePanel.Visibility = Visibility.Collapsed;
        CapturedStatePanel.Visibility = Visibility.Visible;

        CapturedStatusText.Text = NorviVik.Services.LanguageService.Get("Captured");
        QualityScoreText.Text = $"{NorviVik.Services.LanguageService.Get("QualityScoreLabel")}: {qualityScore}%";

        AutomationProperties.SetName(CapturedStatePanel,
            $"Fingerprint captured successfully. Quality score: {qualityScore} percent.");
    }

    /// <summary>
    /// Marks a specific scan as complete with its quality score.
    /// </summary>
    /// <param name="scanNumber">The scan number (1, 2, or 3).</param>
    /// <param name="qualityScore">Quality score (0-100) of the captured fingerprint.</param>
    public void MarkScanComplete(int scanNumber, int qualityScore)
    {
        qualityScore = Math.Clamp(qualityScore, 0, 100);

        switch (scanNumber)
        {
            case 1:
                Scan1PendingIndicator.Visibility = Visibility.Collapsed;
                Scan1CompleteIndicator.Visibility = Visibility.Visible;
                Scan1QualityText.Text = $"{qualityScore}%";
                Scan1QualityText.Visibility = Visibility.Visible;
                break;

            case 2:
                Scan2PendingIndicator.Visibility = Visibility.Collapsed;
                Scan2CompleteIndicator.Visibility = Visibility.Visible;
                Scan2QualityText.Text = $"{qualityScore}%";
                Scan2QualityText.Visibility = Visibility.Visible;
                break;

            case 3:
                Scan3PendingIndicator.Visibility = Visibility.Collapsed;
                Scan3CompleteIndicator.Visibility = Visibility.Visible;
                Scan3QualityText.Text = $"{qualityScore}%";
                Scan3QualityText.Visibility = Visibility.Visible;
                break;
        }

        UpdateProgressBar(scanNumber);
    }

    /// <summary>
    /// Updates the progress bar fill width based on completed scans.
    /// </summary>
    /// <param name="completedScans">Number of completed scans (1, 2, or 3).</param>
    private void UpdateProgressBar(int completedScans)
    {
        // Use the track's actual width for proper pixel scaling
        var trackParent = ProgressBarFill.Parent as Grid;
        if (trackParent != null && trackParent.ActualWidth > 0)
        {
            double totalWidth = trackParent.ActualWidth;
            double fillWidth = totalWidth * completedScans / 3.0;
            ProgressBarFill.Width = fillWidth;
        }
        else
        {
            // Fallback estimate when the track has not been measured yet
            ProgressBarFill.Width = 200 * completedScans;
        }

        AutomationProperties.SetName(ProgressBarFill, $"Progress bar: {completedScans} of 3 scans complete");
    }

    /// <summary>
    /// Handles the Cancel button click event.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }
}
