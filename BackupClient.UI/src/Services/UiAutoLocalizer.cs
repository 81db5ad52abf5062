/*
 * Translates the visible text of a WPF visual tree in place through
 * UiLanguageService.TranslateLiteral and keeps it translated when that text later changes.
 * ApplyToElement walks the tree recursively, LocalizeNode chooses which properties to translate
 * for each element type, and ApplyValue handles a single property. Bookkeeping for each element
 * lives in a private attached property that holds the untranslated original and the last
 * translation of each property, so a later language switch translates from the original rather
 * than from a previous translation. Change observers are added for FrameworkElement targets and
 * removed again when the element unloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace BackupClient.UI.Services;

/// <summary>
/// Applies the literal translation of <see cref="UiLanguageService"/> to the text of the
/// visual tree; data-bound values are never overwritten.
/// </summary>
public static class UiAutoLocalizer
{
    /// <summary>
    /// Attached storage for one NodeState per target; it is private, so only this class reads or
    /// writes it.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(NodeState),
            typeof(UiAutoLocalizer));

    public static void ApplyToElement(DependencyObject? root, UiLanguageService languageService)
    {
        if (root is null)
            return;

        LocalizeNode(root, languageService);
        // The root itself is localized whatever its type, but VisualTreeHelper accepts only Visual
        // or Visual3D, so other objects end the descent.
        if (root is not Visual and not System.Windows.Media.Media3D.Visual3D)
            return;

        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
            ApplyToElement(VisualTreeHelper.GetChild(root, i), languageService);
    }

    public static void ApplyToOpenWindows(UiLanguageService languageService)
    {
        if (Application.Current is null)
            return;

        foreach (Window window in Application.Current.Windows)
            ApplyToElement(window, languageService);
    }

    private static void LocalizeNode(DependencyObject node, UiLanguageService language)
    {
        // Translate the tooltip of any element, then its main text property.

        if (node is FrameworkElement)
            ApplyValue(node, FrameworkElement.ToolTipProperty, language);

        // Case order matters here. Window and HeaderedContentControl derive from ContentControl
        // and must match before it, so a window translates only its title and a headered control
        // only its header, not its content.
        switch (node)
        {
            case Window:
                ApplyValue(node, Window.TitleProperty, language);
                break;
            // Only text blocks with at most one inline, whose single inline is not a data-bound
            // Run, are handled, since writing Text replaces all inlines.
            case TextBlock tb when tb.Inlines.Count <= 1 &&
                                   !(tb.Inlines.FirstInline is Run run &&
                                     BindingOperations.IsDataBound(run, Run.TextProperty)):
                ApplyValue(node, TextBlock.TextProperty, language);
                break;
            case HeaderedContentControl:
                ApplyValue(node, HeaderedContentControl.HeaderProperty, language);
                break;
            case HeaderedItemsControl:
                ApplyValue(node, HeaderedItemsControl.HeaderProperty, language);
                break;
            case ContentControl:
                ApplyValue(node, ContentControl.ContentProperty, language);
                break;
            // Column headers are translated, but columns are not FrameworkElements, so they get no
            // change observer.
            case DataGrid grid:
                foreach (var column in grid.Columns)
                    ApplyValue(column, DataGridColumn.HeaderProperty, language);
                break;
        }
    }

    private static void ApplyValue(
        DependencyObject target,
        DependencyProperty property,
        UiLanguageService language)
    {
        // Bound properties are never written. Non-string values, such as content or tooltips that
        // are controls, are skipped by the next check.
        if (BindingOperations.IsDataBound(target, property))
            return;

        if (target.GetValue(property) is not string current || string.IsNullOrWhiteSpace(current))
            return;

        if (target.GetValue(StateProperty) is not NodeState state)
        {
            state = new NodeState();
            target.SetValue(StateProperty, state);
        }

        // Refreshed on every call so that the observer closure uses the most recent language
        // service.
        state.Language = language;
        if (!state.Values.TryGetValue(property, out var value))
        {
            value = new ValueState
            {
                Original = current,
                LastTranslation = current
            };
            state.Values.Add(property, value);
        }

        // This flag is set while the method writes the translation. SetCurrentValue fires the
        // observer below, which re-enters here and must stop instead of recursing.
        if (value.Applying)
            return;

        // Re-localize dynamic text if it changes without a binding.
        if (current != value.LastTranslation && current != value.Original)
            value.Original = current;

        // For example, Original "Save" is translated and the result is stored as LastTranslation.
        // On a later language switch the current text equals LastTranslation, so translation
        // starts again from "Save". If code sets "Saving" instead, that text matches neither value
        // and becomes the new Original.
        var translated = language.TranslateLiteral(value.Original);
        value.LastTranslation = translated;
        if (translated != current)
        {
            value.Applying = true;
            try { target.SetCurrentValue(property, translated); }
            finally { value.Applying = false; }
        }

        // Observers are attached once per property and only for FrameworkElement targets. After an
        // unload clears them, the next ApplyValue call attaches them again.
        if (target is FrameworkElement view && value.Observer is null)
        {
            value.Descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
            value.Observer = (_, _) => ApplyValue(target, property, state.Language!);
            value.Descriptor?.AddValueChanged(target, value.Observer);
            if (!state.UnloadHooked)
            {
                view.Unloaded += OnUnloaded;
                state.UnloadHooked = true;
            }
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Observers and the Unloaded handler are removed, but Values are kept, so originals
        // survive a reload.
        if (sender is not FrameworkElement view || view.GetValue(StateProperty) is not NodeState state)
            return;

        foreach (var value in state.Values.Values)
        {
            if (value.Observer is not null)
                value.Descriptor?.RemoveValueChanged(view, value.Observer);

            value.Observer = null;
        }

        view.Unloaded -= OnUnloaded;
        state.UnloadHooked = false;
    }

    private sealed class NodeState
    {
        public UiLanguageService? Language;
        public bool UnloadHooked;
        public readonly Dictionary<DependencyProperty, ValueState> Values = new();
    }

    private sealed class ValueState
    {
        public bool Applying;
        public EventHandler? Observer;
        public DependencyPropertyDescriptor? Descriptor;
        public string Original = "";
        public string LastTranslation = "";
    }
}
