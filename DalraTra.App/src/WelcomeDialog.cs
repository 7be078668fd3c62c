/*
 * Builds the welcome dialog: a language picker, a thank-you text, buttons that open the privacy
 * notice, disclaimer and changelog through the caller's openLink, and two acknowledgement boxes
 * that gate Continue. All visible text is set in one update closure. That closure runs at
 * construction and again whenever a box changes or the language is switched, so the texts follow
 * UiStrings.English and Continue stays enabled only while CanContinue holds. The updated flag only
 * changes the title.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalraTra.App;

public sealed class WelcomeDialog
{
    public StudioDialog Dialog { get; }
    public CheckBox PrivacyRead { get; } = new() { Margin = new Thickness(0, 8, 0, 8) };
    public CheckBox DisclaimerRead { get; } = new() { Margin = new Thickness(0, 8, 0, 8) };
    public Button ContinueButton { get; }
    public Button PrivacyButton { get; }
    public Button DisclaimerButton { get; }
    public ComboBox Language { get; }

    public WelcomeDialog(Window owner, string version, bool updated, bool mustAcknowledge, Action<bool> changeLanguage, Action<string> openLink)
    {
        Dialog = new StudioDialog(owner, "Video Studio", 660);

        // Index 1 stands for English, matching the check in the selection handler below.
        var language = new ComboBox { ItemsSource = new[] { "Deutsch", "English" }, SelectedIndex = UiStrings.English ? 1 : 0, ToolTip = "Sprache / Language", Margin = new Thickness(0, 0, 0, 16) };
        Language = language;
        Dialog.Body.Children.Add(Language);
        var thanks = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        Dialog.Body.Children.Add(thanks);
        // The link target is chosen when clicked, so it follows the language selected at that
        // moment.
        PrivacyButton = Dialog.Button("", () => openLink(PrivacyUrl(UiStrings.English)), null, true);
        DisclaimerButton = Dialog.Button("", () => openLink(DisclaimerUrl(UiStrings.English)), null, true);
        var changelog = Dialog.Button("", () => openLink(UiStrings.English ? "https://video.maker-en.example/changelog" : "https://video.maker-de.example/changelog"), null, true);
        var information = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 14) };
        Dialog.Body.Children.Add(information);
        // When no acknowledgement is needed, both boxes start ticked and Continue is enabled from
        // the first update.
        PrivacyRead.IsChecked = DisclaimerRead.IsChecked = !mustAcknowledge;
        Dialog.Body.Children.Add(PrivacyRead);
        Dialog.Body.Children.Add(DisclaimerRead);
        // The click checks CanContinue again before closing the dialog with true.
        ContinueButton = Dialog.Button("", () => { if (CanContinue) Dialog.DialogResult = true; }, null, true);
        ContinueButton.IsDefault = true;
        // Rewrites every caption, tooltip and text from the current language. The buttons were
        // created with empty captions and rely on this.
        var update = () =>
        {
            Dialog.Title = UiStrings.T(updated ? "Willkommen zurück!" : "Willkommen im Video Studio", updated ? "Welcome back!" : "Welcome to Video Studio");
            thanks.Text = UiStrings.T($"Danke, dass du DalraTra nutzt! Beta {version} ist bereit. Hier findest du die wichtigen Informationen zur Verwendung deiner Medien und zum Datenschutz. Neuerungen stehen im Changelog.", $"Thank you for using DalraTra! Beta {version} is ready. Here you can find important information about your media and privacy. New features are listed in the changelog.");
            PrivacyButton.Content = UiStrings.T("Datenschutzerklärung öffnen ↗", "Open privacy notice ↗");
            PrivacyButton.ToolTip = PrivacyUrl(UiStrings.English);
            DisclaimerButton.Content = UiStrings.T("Haftungsausschluss öffnen ↗", "Open disclaimer ↗");
            DisclaimerButton.ToolTip = DisclaimerUrl(UiStrings.English);
            changelog.Content = UiStrings.T("Changelog öffnen ↗", "Open changelog ↗"); changelog.ToolTip = UiStrings.T("Neuerungen und Verbesserungen ansehen", "View new features and improvements");
            information.Text = mustAcknowledge ? UiStrings.T("Bitte lies beide Dokumente und bestätige sie mit den beiden Haken. Erst danach wird „Weiter“ freigeschaltet. Deine Bestätigung wird auf diesem Gerät gespeichert.", "Please read both documents and tick both boxes. Continue becomes available afterwards. Your acknowledgement is saved on this device.") : UiStrings.T("Du hast diese Fassungen bereits bestätigt. Die Dokumente kannst du hier jederzeit erneut öffnen.", "You have already acknowledged these versions. You can open the documents again here.");
            PrivacyRead.Content = UiStrings.T("Ich habe die Datenschutzerklärung gelesen.", "I have read the privacy notice."); DisclaimerRead.Content = UiStrings.T("Ich habe den Haftungsausschluss gelesen.", "I have read the disclaimer.");
            // Continue's enabled state is refreshed here, so any change to the boxes must run
            // update.
            ContinueButton.Content = UiStrings.T("Weiter", "Continue"); ContinueButton.ToolTip = UiStrings.T("Nach Bestätigung beider Dokumente das Studio öffnen", "Open the studio after acknowledging both documents"); ContinueButton.IsEnabled = CanContinue;
        };
        RoutedEventHandler changed = (_, _) => update();
        // Indeterminate is handled too; CanContinue counts it as not ticked because it requires
        // true.
        PrivacyRead.Checked += changed; PrivacyRead.Unchecked += changed; PrivacyRead.Indeterminate += changed; DisclaimerRead.Checked += changed; DisclaimerRead.Unchecked += changed; DisclaimerRead.Indeterminate += changed;
        // changeLanguage runs before update, so the texts are rewritten after the caller has acted
        // on the new choice.
        language.SelectionChanged += (_, _) => { changeLanguage(language.SelectedIndex == 1); update(); };
        // Fills all texts before the dialog is first shown.
        update();
    }
    /// <summary>
    /// IsChecked is nullable; only an explicit true counts.
    /// </summary>
    public bool CanContinue => PrivacyRead.IsChecked == true && DisclaimerRead.IsChecked == true;
    /// <summary>
    /// Serves both the button's link and its tooltip, so the two stay the same.
    /// </summary>
    public static string PrivacyUrl(bool english) => english ? "https://privacy.maker-en.example/" : "https://privacy.maker-de.example/";
    public static string DisclaimerUrl(bool english) => english ? "https://privacy.maker-en.example/disclaimer" : "https://privacy.maker-de.example/haftungsausschluss";
}
