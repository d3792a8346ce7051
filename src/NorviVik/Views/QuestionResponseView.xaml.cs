using System;
using System.Windows.Controls;

namespace NorviVik.Views;

/// <summary>
/// UserControl for displaying demographic questions to users in the attract loop.
/// </summary>
public partial class QuestionResponseView : UserControl
{
    public event EventHandler<ButtonSelectedEventArgs>? ButtonSelected;

    public QuestionResponseView()
    {
        InitializeComponent();
        // Re-apply idle question text when language changes
        NorviVik.Services.LanguageService.LanguageChanged += (_, _) => ApplyLanguage();
    }

    /// <summary>
    /// Replaces the text only while it still shows the placeholder, in English or the current
    /// language, so a message set by SetQuestion that matches neither is left alone.
    /// </summary>
    private void ApplyLanguage()
    {
        // Only update the idle placeholder, not active question content
        if (MessageText.Text == "Please answer the following question:"
            || MessageText.Text == NorviVik.Services.LanguageService.Get("PleaseAnswerQuestion"))
        {
            MessageText.Text = NorviVik.Services.LanguageService.Get("PleaseAnswerQuestion");
        }
    }

    /// <summary>
    /// Sets the question and button labels, clears any previous message.
    /// Button 3 is optional and hidden when buttonText3 is null or empty.
    /// </summary>
    public void SetQuestion(string message, string questionText, string buttonText1, string buttonText2 = null!, string buttonText3 = null!)
    {
        // Reset any disabled state from a previous question
        ResetButtonState();

        // Primary message, hidden when empty
        MessageText.Text = message ?? string.Empty;
        // Collapsed rather than Hidden, so an empty or whitespace-only message takes no layout
        // space.
        MessageText.Visibility = string.IsNullOrWhiteSpace(message)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

        // The question text and button 1 are applied unchecked; button 1 is always shown.
        QuestionText.Text = questionText;
        Button1.Content = buttonText1;
        Button1.Visibility = System.Windows.Visibility.Visible;
        System.Windows.Automation.AutomationProperties.SetName(Button1, "Answer option 1: " + buttonText1);

        // Whitespace-only labels count as absent. A collapsed button keeps its previous Content.
        if (!string.IsNullOrWhiteSpace(buttonText2))
        {
            Button2.Content = buttonText2;
            Button2.Visibility = System.Windows.Visibility.Visible;
            System.Windows.Automation.AutomationProperties.SetName(Button2, "Answer option 2: " + buttonText2);
        }
        else
        {
            Button2.Visibility = System.Windows.Visibility.Collapsed;
        }

        if (!string.IsNullOrWhiteSpace(buttonText3))
        {
            Button3.Content = buttonText3;
            Button3.Visibility = System.Windows.Visibility.Visible;
            System.Windows.Automation.AutomationProperties.SetName(Button3, "Answer option 3: " + buttonText3);
        }
        else
        {
            Button3.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Update automation name dynamically
        var fullQuestionText = string.IsNullOrWhiteSpace(message) ? "Question: " + questionText : message + " - Question: " + questionText;
        // The whole control's automation name, e.g. "Pick one - Question: Age?", or "Question:
        // Age?" when the message is empty.
        System.Windows.Automation.AutomationProperties.SetName(this, fullQuestionText);
    }

    /// <summary>
    /// Resets button enabled and visual state so they are active for the next question.
    /// </summary>
    private void ResetButtonState()
    {
        // All three are reset, collapsed ones included, so a button shown again later is not left
        // disabled.
        ResetButton(Button1);
        ResetButton(Button2);
        ResetButton(Button3);
    }

    private static void ResetButton(System.Windows.Controls.Button button)
    {
        button.IsEnabled = true;
        button.Opacity = 1.0;
    }

    /// <summary>
    /// Disables all answer buttons after a selection is made so the user cannot
    /// accidentally queue a second selection while processing (e.g. waiting on
    /// fingerprint hardware confirmation).
    /// </summary>
    private void DisableAnswerButtons()
    {
        Button1.IsEnabled = false;
        Button2.IsEnabled = false;
        Button3.IsEnabled = false;

        // Remove hover highlight feedback
        Button1.Opacity = 1.0;
        Button2.Opacity = 1.0;
        Button3.Opacity = 1.0;
    }

    /// <summary>
    /// Kept for compatibility; additional message content is not shown on this screen.
    /// </summary>
    public void SetAdditionalMessage(string htmlContent)
    {
    }

    /// <summary>
    /// Gets the feedback border element (kept for backward compatibility).
    /// </summary>
    public Border GetFeedbackBorder() => FeedbackBorder;

    private void Button1_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Disabled before the event is raised, so further clicks while handlers run are ignored.
        // Only SetQuestion re-enables them.
        DisableAnswerButtons();
        // Button numbers are 1-based and follow button order.
        ButtonSelected?.Invoke(this, new ButtonSelectedEventArgs(1));
    }

    private void Button2_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DisableAnswerButtons();
        ButtonSelected?.Invoke(this, new ButtonSelectedEventArgs(2));
    }

    private void Button3_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DisableAnswerButtons();
        ButtonSelected?.Invoke(this, new ButtonSelectedEventArgs(3));
    }
}

/// <summary>
/// Event args for button selection.
/// </summary>
public class ButtonSelectedEventArgs : EventArgs
{
    public int ButtonNumber { get; }

    public ButtonSelectedEventArgs(int buttonNumber)
    {
        ButtonNumber = buttonNumber;
    }
}
