/*
 * Shows a help guide as a video with a synchronized step text underneath, built entirely in code.
 * The constructor builds the layout and wires the buttons, the language selector, the media events
 * and a 250 ms timer. Load first runs on Loaded and runs again on each language change; it resets
 * to step 0, sets the titles and source, and starts playback. The timer maps the playback position
 * to a step every six seconds. Step text is shown before the media is opened, so it stays readable
 * when the file is missing or playback fails.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BackupClient.UI.Services;

namespace BackupClient.UI.Views;

/// <summary>
/// Bundled offline help video. If the media cannot be opened, the step-by-step guide text remains readable.
/// </summary>
public sealed class HelpVideoWindow : Window
{
	private readonly UiLanguageService _language;
	private readonly HelpGuide _guide;
	private readonly MediaElement _video;
	private readonly TextBlock _notice;
	private readonly TextBlock _step;
	private readonly DispatcherTimer _timer;
	/// <summary>
	/// Selected guide language code, which the selector only ever sets to "tr" or "en"; it keys the
	/// titles, the step arrays and the video path.
	/// </summary>
	private string _code;
	private int _stepIndex;

	public HelpVideoWindow(string route, UiLanguageService language)
	{
		_language = language;
		_guide = HelpVideoCatalog.Get(route);
		_code = HelpVideoCatalog.Language(_language.CurrentLanguageCode);
		// Manual loaded behavior means nothing plays until Play is called, so Load and the buttons
		// fully control playback.
		_video = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, Stretch = Stretch.Uniform };
		_video.MinHeight = 240;
		_video.MaxHeight = 450;
		_notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
		_step = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 17, Margin = new Thickness(0, 10, 0, 10) };
		_timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
		Width = 1050; Height = 810; MinWidth = 650; MinHeight = 500; WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Background = new SolidColorBrush(Color.FromRgb(16, 28, 48));
		Foreground = Brushes.White;
		var root = new StackPanel { Margin = new Thickness(22) };
		var title = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold };
		root.Children.Add(title);
		root.Children.Add(new TextBlock { Text = _language.T("help.video.description"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
		var chooser = new StackPanel { Orientation = Orientation.Horizontal };
		chooser.Children.Add(new TextBlock { Text = _language.T("help.video.language"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
		var selector = new ComboBox { Width = 160, ItemsSource = new[] { "Türkçe", "English" }, SelectedIndex = _code == "tr" ? 0 : 1 };
		chooser.Children.Add(selector);
		root.Children.Add(chooser);
		root.Children.Add(_notice);
		root.Children.Add(_video);
		var controls = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
		Button(controls, "help.video.play", () => { _video.Play(); _timer.Start(); });
		Button(controls, "help.video.pause", () => { _video.Pause(); _timer.Stop(); });
		// Restart also resets the step to 0 immediately instead of waiting for the next timer
		// tick.
		Button(controls, "help.video.restart", () => { _video.Position = TimeSpan.Zero; _stepIndex = 0; ShowStep(); _video.Play(); _timer.Start(); });
		Button(controls, "help.video.previous", () => SelectStep(_stepIndex - 1));
		Button(controls, "help.video.next", () => SelectStep(_stepIndex + 1));
		root.Children.Add(controls);
		root.Children.Add(_step);
		Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		// Changing language reloads everything, which stops playback and returns to the first
		// step.
		selector.SelectionChanged += (_, _) => { _code = selector.SelectedIndex == 0 ? "tr" : "en"; Load(); };
		// Only the exception type name is logged, and the step text keeps working through manual
		// navigation.
		_video.MediaFailed += (_, e) => { _timer.Stop(); _notice.Text = _language.T("help.video.error"); Serilog.Log.Warning("Help video playback failed: {ErrorType}", e.ErrorException.GetType().Name); };
		// The final step of the current guide is shown when playback ends, whatever its step count.
		_video.MediaEnded += (_, _) => { _timer.Stop(); _stepIndex = _guide.Steps[_code].Length - 1; ShowStep(); };
		_timer.Tick += (_, _) =>
		{
			// Each step covers six seconds of video: at 14.5 s, 14.5 / 6 = 2.4 truncates to index
			// 2, and with four steps 30 s gives 5, which is clamped to 3.
			int index = System.Math.Clamp((int)(_video.Position.TotalSeconds / 6), 0, _guide.Steps[_code].Length - 1);
			if (index != _stepIndex) { _stepIndex = index; ShowStep(); }
		};
		Loaded += (_, _) => Load();
		// Stopping the timer and closing the media ends playback when the window goes away.
		Closed += (_, _) => { _timer.Stop(); _video.Close(); };
	}

	private Button Button(WrapPanel parent, string key, Action action)
	{
		var button = new Button { Content = _language.T(key), Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 6), Foreground = Brushes.Black };
		button.Click += (_, _) => action();
		parent.Children.Add(button);
		return button;
	}

	private void Load()
	{
		_video.Stop();
		_timer.Stop();
		_stepIndex = 0;
		Title = "JalriDex — " + _guide.Titles[_code];
		((TextBlock)((StackPanel)((ScrollViewer)Content).Content).Children[0]).Text = _guide.Titles[_code];
		// The fallback notice depends on the application language, not on the chosen guide
		// language.
		_notice.Text = HelpVideoCatalog.IsSupported(_language.CurrentLanguageCode) ? "" : _language.T("help.video.fallback");
		string path = HelpVideoCatalog.VideoPath(_guide, _code);
		ShowStep();
		if (File.Exists(path))
		{
			_video.Source = new Uri(path);
			_video.Play();
			_timer.Start();
		}
		else _notice.Text = _language.T("help.video.error");
	}

	private void ShowStep()
	{
		var steps = _guide.Steps[_code];
		var step = steps[_stepIndex];
		// Renders a header such as "3/5 — title", with the step body on the next line.
		_step.Text = $"{_stepIndex + 1}/{steps.Length} — {step.Title}\n{step.Body}";
	}

	private void SelectStep(int index)
	{
		// Clamping keeps Previous at the first step and Next at the last; the video is then paused
		// and seeked to six seconds per step, so index 3 seeks to 18 s.
		_stepIndex = System.Math.Clamp(index, 0, _guide.Steps[_code].Length - 1);
		_video.Pause();
		_timer.Stop();
		_video.Position = TimeSpan.FromSeconds(_stepIndex * 6);
		ShowStep();
	}
}
