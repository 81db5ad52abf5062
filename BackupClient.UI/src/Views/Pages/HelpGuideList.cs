using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupClient.UI.Services;

namespace BackupClient.UI.Views.Pages;

/// <summary>
/// Yardım sayfasının başındaki video rehber listesi: katalogdaki her rehber için, videoyu ve adım
/// adım anlatımı açan bir düğme.
/// </summary>
public sealed class HelpGuideList : Border
{
    public HelpGuideList(UiLanguageService language)
    {
        Padding = new Thickness(16);
        Margin = new Thickness(0, 0, 0, 12);
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0x80, 0x80, 0x80));
        CornerRadius = new CornerRadius(6);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = language.T("help.guides.title", "Video rehberler"),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // Titles are shown in the catalog language the video window would pick for the current UI
        // language ("tr" or "en").
        var code = HelpVideoCatalog.Language(language.CurrentLanguageCode);
        var buttons = new WrapPanel();
        foreach (var guide in HelpVideoCatalog.All)
        {
            var button = new Button
            {
                Content = "▶ " + guide.Titles[code],
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 8, 8)
            };
            button.Click += (_, _) => new HelpVideoWindow(guide.Id, language) { Owner = Window.GetWindow(this) }.ShowDialog();
            buttons.Children.Add(button);
        }

        panel.Children.Add(buttons);
        Child = panel;
    }
}
