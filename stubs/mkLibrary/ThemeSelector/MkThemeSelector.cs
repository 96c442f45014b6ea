// Stand-in for mkLibrary.ThemeSelector.MkThemeSelector (outside library mkLibrary, not served by any registry).
// SelectTheme merges the plain theme (Themes/Plain.xaml) into the element's resources, so the
// styles the windows look up by key (mainButtonStyle, pressedMainButtonStyle, errorLabelStyle, contentLabelStyle) are found.
namespace mkLibrary.ThemeSelector
{
    using System;
    using System.Windows;

    public static class MkThemeSelector
    {
        private static readonly Uri ThemeUri = new Uri("pack://application:,,,/mkLibrary;component/Themes/Plain.xaml", UriKind.Absolute);

        public static void SelectTheme(FrameworkElement element)
        {
            element.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = ThemeUri });
        }
    }
}
