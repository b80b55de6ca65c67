/*
 * Keeps one app-wide interface language and swaps the XAML strings dictionary merged into the
 * application resources when it changes. SetCulture checks the culture against the supported
 * table, replaces the dictionary, sets the UI culture and raises PropertyChanged. GetString and L
 * look keys up through the application resources, so they always read whichever dictionary is
 * merged at that moment.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows;

namespace MpcNe.Localization;

public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Case-insensitive table that defines both the supported cultures and each one's menu label
    /// key; every entry needs a matching Strings.{name}.xaml under Localization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CultureDisplayKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ja-JP"] = "Menu_Language_Japanese",
        ["en-US"] = "Menu_Language_English"
    };

    public static LocalizationService Instance { get; } = new();

    public IReadOnlyList<CultureInfo> SupportedCultures { get; } =
        CultureDisplayKeys.Keys.Select(CultureInfo.GetCultureInfo).ToArray();

    /// <summary>
    /// Starts as ja-JP without loading anything, so calling SetCulture with ja-JP returns early and
    /// relies on that dictionary already being merged.
    /// </summary>
    public CultureInfo CurrentCulture { get; private set; } = CultureInfo.GetCultureInfo("ja-JP");

    private LocalizationService()
    {
    }

    public void SetCulture(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        if (!IsSupported(culture))
        {
            throw new NotSupportedException($"Culture '{culture.Name}' is not supported.");
        }

        // Setting the current culture again does nothing: no reload and no event.
        if (string.Equals(CurrentCulture.Name, culture.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var app = Application.Current ?? throw new InvalidOperationException("Application.Current is null.");
        var newDict = new ResourceDictionary
        {
            Source = new Uri($"/Localization/Strings.{culture.Name}.xaml", UriKind.Relative)
        };

        var merged = app.Resources.MergedDictionaries;
        // Replacing at the same index keeps the dictionary's place among the merged dictionaries,
        // which decides which duplicate key wins.
        var oldDict = FindStringsDictionary(merged);
        if (oldDict is not null)
        {
            var index = merged.IndexOf(oldDict);
            merged.RemoveAt(index);
            merged.Insert(index, newDict);
        }
        else
        {
            merged.Add(newDict);
        }

        CurrentCulture = culture;
        // Only the UI culture changes; CultureInfo.CurrentCulture, used for number and date
        // formatting, is left as it was.
        CultureInfo.CurrentUICulture = culture;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
    }

    public string GetString(string key)
    {
        // A missing or non-string resource, or no running application, gives the key in brackets,
        // e.g. key X gives "[X]".
        var value = Application.Current?.TryFindResource(key) as string;
        return value ?? $"[{key}]";
    }

    public static string L(string key) => Instance.GetString(key);

    public static string DisplayNameKey(CultureInfo culture)
    {
        // SupportedCultures は CultureDisplayKeys.Keys から派生するため
        // IsSupported を満たした culture は必ずテーブルにある。
        return CultureDisplayKeys.TryGetValue(culture.Name, out var key)
            ? key
            : throw new NotSupportedException($"No display name key for culture '{culture.Name}'");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool IsSupported(CultureInfo culture)
    {
        foreach (var item in SupportedCultures)
        {
            if (string.Equals(item.Name, culture.Name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches on the source path fragment, so only the first dictionary loaded from a
    /// Localization/Strings. path is found and replaced.
    /// </summary>
    private static ResourceDictionary? FindStringsDictionary(System.Collections.ObjectModel.Collection<ResourceDictionary> merged)
    {
        foreach (var dict in merged)
        {
            var src = dict.Source?.OriginalString;
            if (!string.IsNullOrEmpty(src) && src.Contains("/Localization/Strings.", StringComparison.OrdinalIgnoreCase))
            {
                return dict;
            }
        }

        return null;
    }
}
